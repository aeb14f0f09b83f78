/*
 * Shows a window of stock image thumbnails fetched from the search URL in the app settings, and
 * passes the chosen image's full-size address to the window that owns it. On load, the query is
 * picked from the owner's type, and SearchAsync fetches the first page. Scrolling near the bottom
 * fetches the service's next-page URL. Pressing Enter in the search box starts a new query. The
 * IsLoadingMoreImages flag keeps scroll and Enter searches from overlapping. Each thumbnail's Tag
 * holds the original address plus an orientation suffix, which addButton_Click strips before
 * calling the owner's AddCustomBackgroundImage and closing.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using System.Net.Http;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using Forms = System.Windows.Forms;

namespace Dalriria.UI
{
    public partial class ImageImport : System.Windows.Window

    {
       
        /// <summary>
        /// Set around the awaited searches started by scrolling or Enter, so another scroll or
        /// Enter does not start a second request while one is running. The initial load does not
        /// set it.
        /// </summary>
        private bool IsLoadingMoreImages { get; set; }

        /// <summary>
        /// Next-page URL from the last successful response. When it is null or empty, scroll
        /// loading stops, and a new search resets it to null.
        /// </summary>
        private string NextPage { get; set; }

        /// <summary>
        /// Sent unchanged as the Authorization header value on every request.
        /// </summary>
        private string API_KEY { get; set; } = "YOUR_PEXELS_API_KEY";
        /// <summary>
        /// Used only in the first-page URL. Later pages use the service's next_page URL as given.
        /// </summary>
        private int ImagesPerPage { get; set; } = 40;

        /// <summary>
        /// Kept so that scroll-loaded pages continue the current query. It is replaced on load and
        /// on each Enter search.
        /// </summary>
        private string SearchQuery {get; set; } = "Abstract Backgrounds";


        public ImageImport()
        {
            InitializeComponent();
        }
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        { 
            SearchQuery = "Abstract Backgrounds";
            // Owner must be set before the window loads for this check to choose the "Office"
            // query.
            if(Owner is WebcamBackgrounds)
            {
                SearchQuery = "Office";
            }
            await this.SearchAsync(SearchQuery, "");
        }
        private async void MainScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Loads when the viewport's bottom edge is within 100 px of the content end. For
            // example, with extent 2000, viewport 600 and offset 1300, 1900 >= 1900, so it loads.
            if (!IsLoadingMoreImages && !String.IsNullOrEmpty(NextPage) && e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 100)
            {
                IsLoadingMoreImages = true;
                await SearchAsync(SearchQuery, NextPage);
                IsLoadingMoreImages = false;
            }
        }

        /// <summary>
        /// An empty nextPage means a fresh search, and the panel is cleared only once photos
        /// arrive. Request, parse and status errors only go to the console and leave the existing
        /// thumbnails. Afterwards, an empty panel shows the no-items message.
        /// </summary>
        private async Task SearchAsync(string query = "Abstract Backgrounds", string nextPage = "")
        {

            // Make sure the message container is hidden
            NoItemMessageContainer.Visibility = Visibility.Collapsed;

            // Show loading animation
            LoadingAnimation.Visibility = Visibility.Visible;

            // Force layout update
            InvalidateVisual();

            try
            {
                using (var client = new HttpClient())
                {
                    // A null query becomes an empty string. The page is fixed at 1 because later
                    // pages come from next_page.
                    var apiUrl = $"{Dalriria.Core.Settings.Default.StockImagesSearchUrl}?query={Uri.EscapeDataString(query ?? "")}&per_page={ImagesPerPage}&page=1";
                    
                    if (!string.IsNullOrEmpty(nextPage))
                    {
                        // The next_page URL already carries the query, page size and page number.
                        apiUrl = nextPage;
                    }
                    client.DefaultRequestHeaders.Add("Authorization", API_KEY);
                    // Send the request
                    HttpResponseMessage response = await client.GetAsync(apiUrl);
                    if (response.IsSuccessStatusCode)
                    {
                        string json = await response.Content.ReadAsStringAsync();
                        var photoResponse = JsonConvert.DeserializeObject<PexelsApiResponse>(json);
                        var photos = photoResponse?.Photos;
                        // Overwritten on every successful response, even with null, which ends
                        // paging for this query.
                        NextPage = photoResponse?.NextPage;


                        if (photos != null)
                        {
                            // Clear the wrap panel only when not loading more images
                            if (string.IsNullOrEmpty(nextPage))
                            {
                                MainWrapPanel.Children.Clear();

                            }

                            foreach (var photo in photos)
                            {
                                // Square images count as landscape, because only width < height
                                // gives portrait. For example, 800x1200 gives "__portrait".
                                Button thumbnailButton = new Button
                                {
                                    Style = FindResource("RoundedImageStyle") as Style,

                                    Content = new BitmapImage(new Uri(photo.Source.Tiny)),
                                    Tag = $"{photo.Source.Original}__{(photo.Width < photo.Height ? "portrait" : "landscape")}"

                                };


                                MainWrapPanel.Children.Add(thumbnailButton);
                            }
                        }
                    }
                    else
                    {
                        // On a failed status, the panel and NextPage stay as they were.
                        Console.WriteLine($"Error: {response.StatusCode}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }

            // Check if the main wrap panel is empty
            if (MainWrapPanel.Children.Count == 0)
            {
                // If it is, show the message container
                NoItemMessageContainer.Visibility = Visibility.Visible;
            }

            // Hide loading animation
            LoadingAnimation.Visibility = Visibility.Collapsed;

            // Force layout update
            InvalidateVisual();
        }
    
        /// <summary>
        /// Clears the typed text and focus only. The shown results stay.
        /// </summary>
        private void Cancel_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Keyboard.ClearFocus();
            textBox.Text = "";
        }
        private async void TextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {

            // Check if the pressed key is the Enter key
            if (e.Key == Key.Return && !IsLoadingMoreImages && !String.IsNullOrWhiteSpace(textBox.Text))
            {
                 
                // Clear previous search results
                MainWrapPanel.Children.Clear();
                // Scroll to top
                MainScrollViewer.ScrollToHome();
                // Force layout update
                MainWrapPanel.InvalidateVisual();
                IsLoadingMoreImages = true;
                // Cleared first so the scroll handler cannot fetch a page of the previous query
                // during this search.
                NextPage = null;
                SearchQuery = textBox.Text;

                await SearchAsync(SearchQuery, "");

                IsLoadingMoreImages = false;
            }

        }
        
        /// <summary>
        /// Same reset as the cancel handler, callable from other classes in the assembly.
        /// </summary>
        internal void CancelSearch()
        {
            // Clear keyboard focus
            Keyboard.ClearFocus();

            // Reset search
            textBox.Text = "";
        }

        

        private async void addButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            string customBackAddress = button.Tag as string;
            Console.WriteLine(customBackAddress);
            // Splits at the first "__". For example, "abc__portrait" gives "abc", and a Tag
            // without "__" is used whole.
            int shadowUnderscoreIndex = customBackAddress.IndexOf("__");

            // Check if the underscore was found
            string address = shadowUnderscoreIndex != -1 ? customBackAddress.Substring(0, shadowUnderscoreIndex) : customBackAddress;
            // Show message
            DownloadProgressCanvas.Visibility = Visibility.Visible;

            // Force layout update
            this.InvalidateVisual();
            

            // If the owner is neither type, nothing is added and the window just closes.
            if (Owner is ImageAnnotation)
            {
                await ((ImageAnnotation)Owner).AddCustomBackgroundImage(address, true);
            }
            else if (Owner is  WebcamBackgrounds )
            {
                await ((WebcamBackgrounds)Owner).AddCustomBackgroundImage(address, true);
            }
            // Reached only after the owner's awaited add completes.
            Close();



        }
    }
    /// <summary>
    /// Maps the response JSON. Only the fields named in JsonProperty are read.
    /// </summary>
    public class PexelsApiResponse
    {
        [JsonProperty("photos")]
        public List<PexelsPhoto> Photos { get; set; }

        [JsonProperty("next_page")]
        public string NextPage { get; set; }
    }
    public class PexelsPhoto
    {

        [JsonProperty("width")]
        public int Width { get; set; }

        [JsonProperty("height")]
        public int Height { get; set; }

        [JsonProperty("src")]
        public PexelsPhotoSource Source { get; set; }
    }

    /// <summary>
    /// Large is parsed but not read here. Tiny feeds thumbnails and Original feeds the chosen
    /// address.
    /// </summary>
    public class PexelsPhotoSource
    {
        [JsonProperty("original")]
        public string Original { get; set; }

        [JsonProperty("large")]
        public string Large { get; set; }
        [JsonProperty("tiny")]
        public string Tiny { get; set; }
    }

}
