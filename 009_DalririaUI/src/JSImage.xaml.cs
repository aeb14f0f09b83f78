/*
 * Displays a bound collection of KeyImage entries in MainImage and loads each entry's bitmap from
 * a local URI or over HTTP. A new or changed collection runs SetupImages, and later additions run
 * SetupImageAsync. HTTP downloads run on a background task only while AppState includes the Idle
 * flag. Otherwise, or after a WebException, the default image is shown and the entry goes into
 * _downloadQueue, which is drained when AppState next gains Idle. A thread-pool timer steps a
 * slideshow while StartSlideshow is true and there are at least two images.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Dalriria.Core.Helpers;
using Dalriria.Core.Utils;

namespace Dalriria.UI
{
    public partial class JSImage : UserControl, IDisposable
    {
        /// <summary>
        /// The registered name "ImagesList" matches the CLR property below, so XAML binds to
        /// ImagesList even though the field is named ImageListProperty.
        /// </summary>
        public static readonly DependencyProperty
            ImageListProperty =
                DependencyProperty.Register("ImagesList", typeof(ObservableCollection<KeyImage>),
                    typeof(JSImage),
                    new UIPropertyMetadata(null, ImageListChanged));

        public static readonly DependencyProperty StartSlideshowProperty =
            DependencyProperty.Register("StartSlideshow", typeof(bool), typeof(JSImage),
                new UIPropertyMetadata(false, StartSlideshowChanged));

        public static readonly DependencyProperty AppStateProperty =
            DependencyProperty.Register("AppState", typeof(JSApplicationState), typeof(JSImage),
                new UIPropertyMetadata(JSApplicationState.Closed, AppStateChanged));

        /// <summary>
        /// Starts Hidden and is switched to Visible by the setup methods once an image has been
        /// assigned to MainImage.
        /// </summary>
        public static readonly DependencyProperty PlaceholderImageVisibilityProperty =
            DependencyProperty.Register("PlaceholderImageVisibility", typeof(Visibility), typeof(JSImage),
                new UIPropertyMetadata(Visibility.Hidden));

        /// <summary>
        /// Registered without metadata, so the default is null. SetupImages takes its folder branch
        /// only when FileExt is exactly the empty string, not when it is null.
        /// </summary>
        public static readonly DependencyProperty FileTypeProperty =
            DependencyProperty.Register("FileType", typeof(string),
                typeof(JSImage), null);

        public static readonly DependencyProperty FileExtProperty =
            DependencyProperty.Register("FileExt", typeof(string),
                typeof(JSImage), null);


        private bool disposed;

        /// <summary>
        /// Holds entries whose download could not run (app not idle) or failed with a WebException.
        /// ProcessDownloadQueue drains it.
        /// </summary>
        private Queue<ImageParam> _downloadQueue = new Queue<ImageParam>();

        public JSImage()
        {
            InitializeComponent();

            // System.Timers.Timer raises Elapsed on a thread-pool thread, which is why
            // imgChangeElapsed marshals its work through the Dispatcher.
            ImgChangeTimer.Elapsed += imgChangeElapsed;
        }

        public string FolderImagePath { get; set; } =
            "pack://application:,,,/Dalriria.UI;component/Resources/Icons/Light/thumbs/folder@2x.png";

        public Timer ImgChangeTimer { get; set; } = new Timer(1);

        public object DownloadLock { get; set; } = new object();

        /// <summary>
        /// The loop bound is read once at entry, so only the entries present at that moment are
        /// processed. Entries that SetupImageAsync re-enqueues during this pass wait for the next
        /// call instead of looping forever.
        /// </summary>
        public void ProcessDownloadQueue()
        {
            for (var i = _downloadQueue.Count - 1; i >= 0; i--)
            {
                ImageParam node = null;
                // Dequeue throws InvalidOperationException on an empty queue; that case and any
                // other exception leave node null and the entry is skipped.
                try
                {
                    node = _downloadQueue.Dequeue();
                }
                catch (Exception)
                {
                    //ignored
                }

                if (node != null)
                {
                    // A fresh ImageParam with the same image and SetImage flag is built instead of
                    // reusing node.
                    SetupImage(new ImageParam(node.Image, node.SetImage));
                }
            }
        }

        /// <summary>
        /// Runs on every AppState change, but only a new state that includes the Idle flag triggers
        /// a retry of queued downloads.
        /// </summary>
        private static void AppStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var state = (JSApplicationState) e.NewValue;

            if (!state.HasFlag(JSApplicationState.Idle))
            {
                return;
            }

            if (d is JSImage img)
            {
                img.ProcessDownloadQueue();
            }
        }

        public ObservableCollection<KeyImage> ImagesList
        {
            get => (ObservableCollection<KeyImage>) GetValue(ImageListProperty);
            set => SetValue(ImageListProperty, value);
        }

        public bool StartSlideshow
        {
            get => (bool) GetValue(StartSlideshowProperty);
            set => SetValue(StartSlideshowProperty, value);
        }

        public JSApplicationState AppState
        {
            get => (JSApplicationState) GetValue(AppStateProperty);
            set => SetValue(AppStateProperty, value);
        }

        public string FileType
        {
            get => (string) GetValue(FileTypeProperty);
            set => SetValue(FileTypeProperty, value);
        }

        public string FileExt
        {
            get => (string) GetValue(FileExtProperty);
            set => SetValue(FileExtProperty, value);
        }

        public Visibility PlaceholderImageVisibility
        {
            get => (Visibility) GetValue(PlaceholderImageVisibilityProperty);
            set => SetValue(PlaceholderImageVisibilityProperty, value);
        }

        public int CurImageIndex { get; set; }

        /// <summary>
        /// Any FileType other than the empty string, null included, asks FileManager for a
        /// type-specific default. Only an empty FileType falls back to the folder icon.
        /// </summary>
        public string DefaultFilePath
        {
            get
            {
                if (FileType != "")
                {
                    return FileManager.DefaultImagename(FileExt, FileType);
                }

                return FolderImagePath;
            }
        }

        /// <summary>
        /// Moves the CollectionChanged subscription from the old collection to the new one, so only
        /// the currently bound list drives updates, then runs a full setup on it.
        /// </summary>
        private static void ImageListChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var jsImage = (JSImage) d;
            if (e.OldValue != null)
            {
                ((ObservableCollection<KeyImage>) e.OldValue).CollectionChanged -= jsImage.Images_CollectionChanged;
            }

            if (e.NewValue != null)
            {
                ((ObservableCollection<KeyImage>) e.NewValue).CollectionChanged += jsImage.Images_CollectionChanged;
            }

            if (jsImage.ImagesList == null)
            {
                return;
            }

            jsImage.SetupImages(jsImage);
        }

        /// <summary>
        /// Only Add is handled, and only the first entry of NewItems. Removals, replacements and
        /// resets do nothing here.
        /// </summary>
        private void Images_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    var curImage = (KeyImage) e.NewItems[0];

                    // Entries already downloaded or with an empty key are skipped.
                    if (!curImage.Downloaded && curImage.Key != "")
                    {
                        // The work is queued on the UI thread because it touches MainImage. The
                        // Count test runs when the delegate executes, so the new entry becomes the
                        // main image only if it is still the sole entry then.
                        Application.Current.Dispatcher.BeginInvoke((Action) delegate
                        {
                            if (((ObservableCollection<KeyImage>) sender).Count == 1)
                            {
                                SetupImage(new ImageParam(curImage, true));
                            }
                            else
                            {
                                SetupImage(new ImageParam(curImage, false));
                            }

                            // Whatever setup was started, MainImage is then set to the first
                            // entry's image, if that image already exists.
                            if (ImagesList != null)
                            {
                                lock (ImagesList)
                                {
                                    if (ImagesList.Count > 0 && ImagesList[0].Image != null)
                                    {
                                        MainImage.Source = ImagesList[0].Image;
                                    }
                                }
                            }
                        });
                    }

                    break;
            }
        }

        private static void StartSlideshowChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var jsImage = (JSImage) d;

            if (jsImage.ImagesList == null)
            {
                return;
            }

            var shouldStart = (bool) e.NewValue;

            StartSlideShow(jsImage, shouldStart);
        }

        /// <summary>
        /// Chooses one of three paths: a folder (FileExt empty), a single entry, or several
        /// entries. Being async void, callers cannot await it, and each await resumes on the UI
        /// thread.
        /// </summary>
        public async void SetupImages(JSImage jsImage)
        {
            if (jsImage == null)
            {
                return;
            }

            if (jsImage.ImagesList == null)
            {
                return;
            }

            jsImage.ChangeBgBorderVisibility(Visibility.Hidden);

            if (FileExt == "")
            {
                // For a folder, any entries with the folder key are dropped through the predicate
                // Remove overload and a new folder entry is put at index 0, so the folder icon
                // always leads the list.
                var folderKeyImage = new KeyImage(jsImage.FolderImagePath);
                if (jsImage.ImagesList.Where(keyImage => keyImage.Key == folderKeyImage.Key).Count() > 0)
                {
                    jsImage.ImagesList.Remove(keyImage => keyImage.Key == folderKeyImage.Key);
                    jsImage.ImagesList.Insert(0, folderKeyImage);
                }
                else
                {
                    jsImage.ImagesList.Insert(0, folderKeyImage);
                }

                jsImage.MainImage.Source = jsImage.ImagesList[0].Image;
                jsImage.ChangeBgBorderVisibility(Visibility.Hidden);
            }
            else if (jsImage.ImagesList.Count == 1)
            {
                var curImg = jsImage.ImagesList[0];
                // An already downloaded single image is shown directly. The background and border
                // rectangles appear for every image except the folder icon.
                if (curImg.Downloaded)
                {
                    jsImage.MainImage.Source = curImg.Image;

                    if (curImg.Key.Equals(FolderImagePath))
                    {
                        jsImage.ChangeBgBorderVisibility(Visibility.Hidden);
                    }
                    else
                    {
                        jsImage.ChangeBgBorderVisibility(Visibility.Visible);
                        jsImage.PlaceholderImageVisibility = Visibility.Visible;
                    }

                    return;
                }

                if (jsImage.ImagesList[0].Key.StartsWith("http"))
                {
                    if (AppState.HasFlag(JSApplicationState.Idle))
                    {
                        BitmapImage img = null;
                        try
                        {
                            // Network call ON BACKGROUND THREAD
                            var imgKey = jsImage.ImagesList[0].Key;
                            // Throws if DataContext is not a JSItem. The key and code are copied
                            // to locals before Task.Run so the background task does not read
                            // UI-bound objects.
                            var itemCode = ((JSItem) jsImage.DataContext).Code;
                            img = await Task.Run(() =>
                                ImageFromUrl(imgKey, itemCode));
                        }
                        catch (WebException)
                        {
                            // On a WebException img stays null, so the code below also puts the
                            // default image in place while the entry waits in the queue.
                            _downloadQueue.Enqueue(new ImageParam(curImg, true));
                        }

                        if (img != null)
                        {
                            curImg.Image = img;
                            curImg.Downloaded = true;

                            jsImage.MainImage.Source = curImg.Image;
                            jsImage.ChangeBgBorderVisibility(Visibility.Visible);
                        }
                        else
                        {
                            AddLocalImage(DefaultFilePath, curImg);
                            jsImage.ChangeBgBorderVisibility(Visibility.Visible);
                        }
                    }
                    else
                    {
                        // While the app is not idle, the default image is shown now and the real
                        // download is queued until AppState gains Idle.
                        AddLocalImage(DefaultFilePath, curImg);
                        _downloadQueue.Enqueue(new ImageParam(curImg, true));
                        jsImage.ChangeBgBorderVisibility(Visibility.Visible);
                    }
                }
                else
                {
                    // A non-HTTP key is loaded as a local URI. Its Downloaded stays false (see
                    // AddLocalImage).
                    AddLocalImage(jsImage.ImagesList[0].Key, curImg);

                    if (jsImage.ImagesList[0].Key.Equals(FolderImagePath))
                    {
                        jsImage.ChangeBgBorderVisibility(Visibility.Hidden);
                    }
                    else
                    {
                        jsImage.ChangeBgBorderVisibility(Visibility.Visible);
                    }
                }

                if (jsImage.ImagesList != null
                    && jsImage.ImagesList.Count > 0)
                {
                    jsImage.MainImage.Source = curImg.Image;
                }

                return;
            }

            if (jsImage.ImagesList.Count == 1)
            {
                return;
            }

            // Walks backwards so that removing an empty-key entry does not shift entries not yet
            // visited. Each entry is awaited in turn, so at most one download runs at a time.
            for (var i = jsImage.ImagesList.Count - 1; i >= 0; i--)
            {
                var curImage = jsImage.ImagesList[i];

                if (curImage.Key == "")
                {
                    jsImage.ImagesList.Remove(curImage);
                    continue;
                }

                await SetupImageAsync(new ImageParam(curImage, false));
            }
        }

        /// <summary>
        /// Loads one entry and, if SetImage is set, shows it and reveals the placeholder. Entries
        /// already marked Downloaded return at once.
        /// </summary>
        public async Task SetupImageAsync(ImageParam imgParam)
        {
            var curImage = imgParam.Image;
            var shouldSet = imgParam.SetImage;
            if (curImage.Downloaded)
            {
                return;
            }

            var curPath = curImage.Key;

            if (curPath.StartsWith("http"))
            {
                if (AppState.HasFlag(JSApplicationState.Idle))
                {
                    BitmapImage img = null;
                    try
                    {
                        // Network call ON BACKGROUND THREAD
                        img = await Task.Run(() => ImageFromUrl(curPath));
                    }
                    catch (WebException)
                    {
                        // Queues a fresh param with SetImage true, so a later retry also shows the
                        // image. img stays null here, so the default image is applied below.
                        _downloadQueue.Enqueue(new ImageParam(curImage, true));
                    }

                    if (img != null)
                    {
                        curImage.Image = img;
                        curImage.Downloaded = true;
                    }
                    else
                    {
                        AddLocalImage(DefaultFilePath, curImage);
                    }
                }
                else
                {
                    AddLocalImage(DefaultFilePath, curImage);

                    // Unlike the failure path above, the original param is queued, keeping its
                    // SetImage flag.
                    _downloadQueue.Enqueue(imgParam);
                }
            }
            else
            {
                AddLocalImage(curPath, curImage);
            }

            if (shouldSet)
            {
                MainImage.Source = curImage.Image;
                PlaceholderImageVisibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Fire-and-forget wrapper so event handlers and ProcessDownloadQueue can start a setup
        /// without awaiting it.
        /// </summary>
        private async void SetupImage(ImageParam imgParam)
        {
            await SetupImageAsync(imgParam);
        }

        /// <summary>
        /// Loads a bitmap from a URI string into keyImage. Downloaded defaults to false, so local
        /// and default images stay eligible for a later SetupImageAsync attempt. A relative or
        /// malformed path makes the Uri constructor throw; false is then returned and keyImage is
        /// left unchanged.
        /// </summary>
        private static bool AddLocalImage(string path, KeyImage keyImage, bool downloaded = false)
        {
            try
            {
                var selectedImageUri = new Uri(path);

                var img = new BitmapImage();

                img.BeginInit();
                img.UriSource = selectedImageUri;
                img.EndInit();

                keyImage.Image = img;
                keyImage.Downloaded = downloaded;
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the JSCache entry if one exists. Otherwise it downloads the bytes, decodes them,
        /// caches and returns the bitmap. A WebException from the download is not caught here and
        /// reaches the caller, while a decode failure yields null and nothing is cached.
        /// </summary>
        private static async Task<BitmapImage> ImageFromUrl(string imgUrl, string itemCode = "")
        {
            var cachedImage = JSCache.Get(imgUrl);
            if (cachedImage != null)
            {
                return cachedImage;
            }

            var downloaded = true;
            var wc = new WebClient
            {
                Proxy = JSHelperFuncs.GetProxySettings()
            };

            var uri = new Uri(imgUrl, UriKind.Absolute);
            var data = await wc.DownloadDataTaskAsync(uri);

            var img = new BitmapImage();
            using (var stream = new MemoryStream(data))
            {
                try
                {
                    img.BeginInit();
                    // OnLoad decodes all pixels during EndInit, so the bitmap stays usable after
                    // the using block disposes the MemoryStream.
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.StreamSource = stream;
                    img.EndInit();
                    // Freezing makes the bitmap usable on the UI thread even though it was created
                    // on a Task.Run thread.
                    img.Freeze();
                }
                catch (Exception)
                {
                    downloaded = false;
                }
            }

            if (downloaded)
            {
                JSCache.Save(img, imgUrl);
                return img;
            }

            return null;
        }

        /// <summary>
        /// Needs at least two images. Stopping resets to index 0, shows that image and hides the
        /// rectangles.
        /// </summary>
        public static void StartSlideShow(JSImage jsImage, bool start)
        {
            if (jsImage.ImagesList == null
                || jsImage.ImagesList.Count < 2)
            {
                return;
            }

            if (start)
            {
                jsImage.ImgChangeTimer.Start();
            }
            else
            {
                jsImage.ChangeBgBorderVisibility(Visibility.Hidden);
                jsImage.CurImageIndex = 0;
                jsImage.MainImage.Source = jsImage.ImagesList[jsImage.CurImageIndex].Image;
                jsImage.ImgChangeTimer.Stop();
            }
        }

        private void imgChangeElapsed(object sender, ElapsedEventArgs e)
        {
            Dispatcher.BeginInvoke((Action) delegate
            {
                if (ImagesList == null)
                {
                    ImgChangeTimer.Stop();
                    return;
                }

                try
                {
                    // With count 2 the index always ends at 1: from 0 it goes 1, 1, then 1; from 1
                    // it goes 2, 0, then 1.
                    int count = 2;

                    CurImageIndex++;
                    CurImageIndex = CurImageIndex % count;
                    CurImageIndex = CurImageIndex == 0 ? 1 : CurImageIndex % count;

                    // Skips the tick if the list has shrunk below the index or the image has not
                    // loaded yet.
                    if (CurImageIndex >= ImagesList.Count)
                    {
                        return;
                    }

                    if (ImagesList[CurImageIndex].Image == null)
                    {
                        return;
                    }

                    MainImage.Source = ImagesList[CurImageIndex].Image;

                    if (CurImageIndex == 0)
                    {
                        ChangeBgBorderVisibility(Visibility.Hidden);
                    }
                    else
                    {
                        ChangeBgBorderVisibility(Visibility.Visible);
                    }

                    // Entries that are not marked Downloaded, such as local or default images, are
                    // shown without the background and border rectangles.
                    if (!ImagesList[CurImageIndex].Downloaded)
                    {
                        ChangeBgBorderVisibility(Visibility.Hidden);
                    }
                }
                catch
                {
                    //ignored
                }
            });
        }

        /// <summary>
        /// Keeps BackgroundRect and ImageBorderRect in step; they are always shown or hidden
        /// together.
        /// </summary>
        public void ChangeBgBorderVisibility(Visibility visibility)
        {
            BackgroundRect.Visibility = visibility;
            ImageBorderRect.Visibility = visibility;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeated calls harmless. The handler is detached before the
        /// timer is disposed, and ImgChangeTimer is null afterwards.
        /// </summary>
        protected virtual void Dispose(bool disposeManagedResources)
        {
            if (!disposed)
            {
                if (disposeManagedResources)
                {
                    // Dispose managed resources
                    ImgChangeTimer.Stop();
                    ImgChangeTimer.Enabled = false;
                    ImgChangeTimer.Elapsed -= imgChangeElapsed;
                    ImgChangeTimer.Dispose();
                    ImgChangeTimer = null;
                }

                disposed = true;
            }
        }
    }
}
