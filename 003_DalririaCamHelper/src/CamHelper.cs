/*
 * Replaces or blurs the background behind a person in each camera frame. ProcessFrame(Mat) first
 * gets a mask from the segmentation service. It can then adjust the frame's contrast and
 * brightness and smooth it, builds a background (blurred frame, resized image or solid colour),
 * and blends the two with the mask as a per-pixel weight. SetModel and a background type other
 * than None must both be set first; until then frames come back as unchanged clones. The Bitmap,
 * path and save overloads only convert their input and call the Mat overload. Background fields
 * are guarded by _backgroundLock and the float blending buffers by _maskLock, while the beautify
 * buffers are used without a lock.
 */
namespace Dalriria.CamHelper;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using Size = OpenCvSharp.Size;

/// <summary>
/// Owns the segmentation service and every Mat it allocates, and Dispose releases them. Every Mat
/// or Bitmap returned by a ProcessFrame overload is a new object that the caller must dispose.
/// </summary>
public class CamHelper : IDisposable
{
    /// <summary>
    /// Created by SetModel and null until then; while it is null, ProcessFrame returns clones of
    /// its input.
    /// </summary>
    private IRVMSegmentationService _segmentationService;
    private SegmentationModelType _modelType;
    private BackgroundType _backgroundType;
    private string? _backgroundColorCode;
    private string? _backgroundImagePath;
    /// <summary>
    /// Holds the image as read from disk at full size; CreateBackground never draws it directly but
    /// resizes a copy to each frame's size.
    /// </summary>
    private Mat _backgroundImage;
    /// <summary>
    /// Resized copy of _backgroundImage, kept across frames; it is rebuilt when the frame size
    /// stored in _cachedFrameSize or the path in _cachedImageBackgroundPath no longer matches.
    /// </summary>
    private Mat? _cachedImageBackground;
    private Size _cachedFrameSize = new(0, 0);
    private string _cachedImageBackgroundPath = "";
    /// <summary>
    /// Used as the Gaussian kernel width for the Blur background; CreateBackground raises values
    /// below 1 to 1 and bumps even values up by one, so the default 50 becomes a 51x51 kernel.
    /// </summary>
    private int _blurStrength = 50;
    /// <summary>
    /// Set only by the constructor and passed to the segmentation service when SetModel creates it,
    /// so it is fixed for the life of the instance.
    /// </summary>
    private bool _useGpu = true; // Flag to toggle GPU usage
    
    // Auto lighting and beautify settings
    private bool _autoLightingEnabled = false;
    private bool _beautifyEnabled = false;
    /// <summary>
    /// Scales contrast and brightness in ApplyLightingEnhancement, and values above 0.6 also turn
    /// on CLAHE there.
    /// </summary>
    private float _lightingIntensity = 0.5f; // Unified intensity 0-1 
    /// <summary>
    /// Picks the beautify blur kernel size and is also the weight of the blurred copy in the blend.
    /// </summary>
    private float _beautifyIntensity = 0.5f; // Beautify level 0-1
    
    // Thread safety for background and mask processing
    private readonly object _backgroundLock = new object();
    /// <summary>
    /// Guards the five float buffers used by ApplyMaskOptimized; Dispose takes _backgroundLock and
    /// then this lock, so it waits for any background build or blend in progress.
    /// </summary>
    private readonly object _maskLock = new object();

    // Reusable Mats for optimization
    private Mat _reusableFloatMask;
    /// <summary>
    /// These float buffers are sized to the current frame and reallocated whenever the size
    /// changes; _reusableBeautified and _reusableBlurred belong to ApplyBeautify instead.
    /// </summary>
    private Mat _reusableMask3Channel;
    private Mat _reusableForegroundF;
    private Mat _reusableBackgroundF;
    private Mat _reusableBlended;
    private Mat _reusableBeautified;
    private Mat _reusableBlurred;
    
    /// <summary>
    /// When no delegate is set, Log writes to the console with the level in brackets.
    /// </summary>
    public static LogMessageDelegate LogMessage { get; set; }
    
    private static void Log(string message, LogLevel level = LogLevel.Info)
    {
        if (LogMessage != null)
        {
            LogMessage.Invoke(message, level);
        }
        else
        {
            Console.WriteLine($"[{level}] {message}");
        }
    }

    /// <summary>
    /// Each instance adds a handler to the AppDomain's AssemblyResolve event. The handler answers
    /// any request whose name starts with "System.Memory" with the assembly that holds
    /// Memory&lt;T&gt;, and returns null for any other name so other resolution can go on.
    /// </summary>
    public CamHelper(bool useGpu = true)
    {
        _useGpu = useGpu;
        
        // Handle assembly resolution for System.Memory
        AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
        {
            if (args.Name.StartsWith("System.Memory"))
                return typeof(System.Memory<>).Assembly;
            return null;
        };
    }

    /// <summary>
    /// Uses the default models folder; any type other than RVM or PPHumanSeg makes GetModelPath
    /// throw ArgumentException before the service is touched.
    /// </summary>
    public void SetModel(SegmentationModelType modelType)
    {
        string modelPath = GetModelPath(modelType);
        SetModel(modelType, modelPath);
    }

    /// <summary>
    /// The old service is disposed and _modelType set before the file check, so a missing file
    /// leaves the instance with no service, and frames then pass through unchanged. A model type
    /// with no case below also leaves the service null.
    /// </summary>
    public void SetModel(SegmentationModelType modelType, string modelPath)
    {
        // Dispose old service safely
        _segmentationService?.Dispose();
        _segmentationService = null;

        _modelType = modelType;
        
        if (!File.Exists(modelPath))
        {
            throw new FileNotFoundException($"Model file not found at {modelPath}");
        }

        switch (modelType)
        {
            case SegmentationModelType.RVM:
                _segmentationService = new RVMSegmentationFp16(modelPath, _useGpu);
                break;
            case SegmentationModelType.PPHumanSeg:
                _segmentationService = new PPHumanSegV1Segmentation(modelPath, _useGpu);
                break;
        }
    }
    /// <summary>
    /// Maps the type to a fixed file name; with no folder given, RVM resolves to the "models"
    /// folder under the application base directory plus "RVM.onnx".
    /// </summary>
    public static string GetModelPath(SegmentationModelType modelType, string? modelsFolder = null)
    {
        string modelName = modelType switch
        {
            SegmentationModelType.RVM => "RVM.onnx",
            SegmentationModelType.PPHumanSeg => "PPHumanSeg.onnx",
            _ => throw new ArgumentException($"Unknown model type: {modelType}")
        };

        string effectiveModelsFolder = modelsFolder ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "models");
        return Path.Combine(effectiveModelsFolder, modelName);
    }

    public static bool ModelExists(SegmentationModelType modelType, string? modelsFolder = null)
    {
        return File.Exists(GetModelPath(modelType, modelsFolder));
    }

    /// <summary>
    /// Checks RVM and then PPHumanSeg, so the array keeps that order; it is empty when neither file
    /// exists.
    /// </summary>
    public static SegmentationModelType[] GetAvailableModels(string? modelsFolder = null)
    {
        var available = new List<SegmentationModelType>();
        
        if (ModelExists(SegmentationModelType.RVM, modelsFolder))
            available.Add(SegmentationModelType.RVM);
            
        if (ModelExists(SegmentationModelType.PPHumanSeg, modelsFolder))
            available.Add(SegmentationModelType.PPHumanSeg);
            
        return available.ToArray();
    }

    /// <summary>
    /// Switching to Image keeps any cached resized image, and switching to any other type frees it.
    /// The colour code and loaded image are left as they are.
    /// </summary>
    public void SetBackgroundType(BackgroundType type)
    {
        // Thread-safe background type change
        lock (_backgroundLock)
        {
            _backgroundType = type;
            
            // Reset image background cache when switching away from Image background
            if (type != BackgroundType.Image)
            {
                _cachedImageBackground?.Dispose();
                _cachedImageBackground = null;
                _cachedImageBackgroundPath = "";
            }
        }
    }

    /// <summary>
    /// Stored as given; CreateBackground corrects the value each frame, so no check is needed here.
    /// </summary>
    public void SetBlurStrength(int strength)
    {
        // Blur strength should be positive and odd
        _blurStrength = strength;
    }

    /// <summary>
    /// File.Exists is false for a null path, so null also throws FileNotFoundException. This setter
    /// does not change _backgroundType, so the image only shows once the type is set to Image.
    /// </summary>
    public void SetBackgroundImage(string? imagePath)
    {
        if (!File.Exists(imagePath))
            throw new FileNotFoundException($"Background image not found at {imagePath}");

        lock (_backgroundLock)
        {
            try
            {
                _backgroundImagePath = imagePath;
                _backgroundImage?.Dispose();
                // ImRead returns an empty Mat when it cannot decode the file; CreateBackground
                // then falls back to a blue background rather than failing.
                _backgroundImage = Cv2.ImRead(imagePath, ImreadModes.Color);
                
                // Reset cached background to force reload with new image
                _cachedImageBackground?.Dispose();
                _cachedImageBackground = null;
                _cachedImageBackgroundPath = "";
            }
            catch (Exception ex)
            {
                Log($"Error setting background image: {ex.Message}", LogLevel.Error);
                throw;
            }
        }
    }

    /// <summary>
    /// Unlike SetBackgroundImage, this also switches the type to Color and drops the loaded image,
    /// so returning to an image background needs SetBackgroundImage again. The code is only parsed
    /// when a frame is rendered, so a malformed code shows up there as a blue background.
    /// </summary>
    public void SetBackgroundColor(string colorCode)
    {
        lock (_backgroundLock)
        {
            try
            {
                _backgroundColorCode = colorCode;
                _backgroundType = BackgroundType.Color;
                
                // Clear image-related caches
                _backgroundImage?.Dispose();
                _backgroundImage = null;
                _cachedImageBackground?.Dispose();
                _cachedImageBackground = null;
                _cachedImageBackgroundPath = "";
                _backgroundImagePath = "";
            }
            catch (Exception ex)
            {
                Log($"Error setting background color: {ex.Message}", LogLevel.Error);
                throw;
            }
        }
    }

    // Auto lighting and beautify methods
    public void SetLightingIntensity(float intensity)
    {
        // For example, 1.7 is stored as 1 and -0.2 as 0.
        _lightingIntensity = Math.Max(0f, Math.Min(1f, intensity)); // Clamp between 0-1
    }

    public void SetAutoLighting(bool enabled)
    {
        _autoLightingEnabled = enabled;
    }

    /// <summary>
    /// The beautify buffers are freed only when beautify goes from on to off; ApplyBeautify
    /// recreates them lazily when it runs again.
    /// </summary>
    public void SetBeautify(bool enabled)
    {
        if (!enabled && _beautifyEnabled)
        {
            // Clear reusable beautify Mats when disabling
            _reusableBeautified?.Dispose();
            _reusableBeautified = null;
            _reusableBlurred?.Dispose();
            _reusableBlurred = null;
        }
        
        _beautifyEnabled = enabled;
    }

    public void SetBeautifyIntensity(float intensity)
    {
        _beautifyIntensity = Math.Max(0f, Math.Min(1f, intensity)); // Clamp between 0-1
    }

    /// <summary>
    /// A null frame throws, but any processing failure is logged and answered with a clone of the
    /// input, so callers always get a Bitmap they own.
    /// </summary>
    public Bitmap ProcessFrame(Bitmap frame, bool returnMaskOnly = false)
    {
        if (frame == null)
            throw new ArgumentNullException(nameof(frame));

        // For single frame processing, use the Mat version for better performance
        try
        {
            using (Mat frameMat = frame.ToMat())
            using (Mat result = ProcessFrame(frameMat, returnMaskOnly))
            {
                if (result == null || result.IsDisposed)
                {
                    Log("ProcessFrame returned null or disposed Mat", LogLevel.Error);
                    return (Bitmap)frame.Clone();
                }
                
                return result.ToBitmap();
            }
        }
        catch (Exception ex)
        {
            Log($"Error in ProcessFrame: {ex.Message}", LogLevel.Error);
            return (Bitmap)frame.Clone();
        }
    }

    /// <summary>
    /// Every path returns a new Mat the caller owns. An empty or null input gives an empty Mat. A
    /// missing service, a None model or a None background gives a clone. Otherwise the frame goes
    /// through the mask, then lighting, then beautify, then background, then the blend.
    /// </summary>
    public Mat ProcessFrame(Mat frame, bool returnMaskOnly = false)
    {
        try
        {
            // Validate input
            if (frame == null || frame.IsDisposed || frame.Empty())
            {
                return new Mat();
            }

            if (_segmentationService == null || _modelType == SegmentationModelType.None || _backgroundType == BackgroundType.None)
            {
                return frame.Clone();
            }

            // Get segmentation mask
            using (Mat mask = _segmentationService.GetMask(frame))
            {
                if (mask == null || mask.IsDisposed || mask.Empty())
                {
                    return frame.Clone();
                }

                // The mask view is made from the raw mask before any lighting or beautify;
                // GRAY2BGR expects a single-channel mask and copies it into three equal channels.
                if (returnMaskOnly)
                {
                    // Convert to 3-channel for visualization
                    try
                    {
                        Mat maskVis = new Mat();
                        Cv2.CvtColor(mask, maskVis, ColorConversionCodes.GRAY2BGR);
                        return maskVis;
                    }
                    catch (Exception ex)
                    {
                        Log($"Error creating mask visualization: {ex.Message}", LogLevel.Error);
                        return frame.Clone();
                    }
                }

                // Apply lighting enhancement if enabled
                Mat processedFrame = frame;
                try
                {
                    // Lighting runs before beautify, so the beautify blur smooths the already
                    // brightened image.
                    if (_lightingIntensity > 0 && _autoLightingEnabled)
                    {
                        processedFrame = ApplyLightingEnhancement(frame, _lightingIntensity);
                    }

                    // Apply beautify if enabled
                    if (_beautifyEnabled && _beautifyIntensity > 0)
                    {
                        Mat beautified = ApplyBeautify(processedFrame, _beautifyIntensity);
                        // The lighting result is released once beautify has produced its own Mat
                        // from it.
                        if (processedFrame != frame) processedFrame.Dispose();
                        processedFrame = beautified;
                    }

                    // Create background
                    Mat bg = CreateBackground(processedFrame);
                    // CreateBackground returns null for a type it has no case for; the enhanced
                    // frame is then returned without compositing.
                    if (bg == null)
                    {
                        if (processedFrame != frame) processedFrame.Dispose();
                        mask.Dispose();
                        return processedFrame == frame ? frame.Clone() : processedFrame;
                    }

                    // Apply mask with optimized blending
                    Mat result = ApplyMaskOptimized(processedFrame, bg, mask);
                    
                    // Validate result
                    if (result == null || result.IsDisposed)
                    {
                        Log("ApplyMaskOptimized returned null or disposed Mat", LogLevel.Error);
                        return frame.Clone();
                    }
                    
                    // Clean up
                    if (processedFrame != frame) processedFrame.Dispose();
                    // CreateBackground returns a clone of the cached image, not the cache itself;
                    // this check keeps the shared cache alive while the per-frame Mat is released.
                    if (_backgroundType != BackgroundType.Image || bg != _cachedImageBackground)
                        bg.Dispose();
                    mask.Dispose();
                    
                    return result;
                }
                catch (Exception ex)
                {
                    Log($"Error in frame processing: {ex.Message}", LogLevel.Error);
                    if (processedFrame != frame) processedFrame?.Dispose();
                    mask?.Dispose();
                    return frame.Clone();
                }
            }
        }
        catch (Exception ex)
        {
            Log($"Critical error in ProcessFrame: {ex.Message}", LogLevel.Error);
            return frame?.Clone() ?? new Mat();
        }
    }

    /// <summary>
    /// Reads the file as 3-channel BGR, so any alpha channel in the file is dropped before
    /// processing.
    /// </summary>
    public Bitmap ProcessFrame(string imagePath, bool returnMaskOnly = false)
    {
        if (!File.Exists(imagePath))
            throw new FileNotFoundException($"Image file not found at {imagePath}");

        // Load image
        using (Mat frame = Cv2.ImRead(imagePath, ImreadModes.Color))
        {
            // Process image
            using (Mat result = ProcessFrame(frame, returnMaskOnly))
            {
                return result.ToBitmap();
            }
        }
    }

    /// <summary>
    /// ImWrite picks the output format from the extension of outputPath.
    /// </summary>
    public void ProcessAndSave(string inputPath, string outputPath, bool returnMaskOnly = false)
    {
        if (!File.Exists(inputPath))
            throw new FileNotFoundException($"Input image file not found at {inputPath}");

        // Load image
        using (Mat frame = Cv2.ImRead(inputPath, ImreadModes.Color))
        {
            // Process image
            using Mat result = ProcessFrame(frame, returnMaskOnly);
            
            // Save result
            Cv2.ImWrite(outputPath, result);
        }
    }

    /// <summary>
    /// Same as the path version, but takes the pixels from a Bitmap instead of reading them from
    /// disk.
    /// </summary>
    public void ProcessAndSave(Bitmap frame, string outputPath, bool returnMaskOnly = false)
    {
        if (frame == null)
            throw new ArgumentNullException(nameof(frame));

        using (Mat frameMat = frame.ToMat())
        {
            using Mat result = ProcessFrame(frameMat, returnMaskOnly);
            Cv2.ImWrite(outputPath, result);
        }
    }

    /// <summary>
    /// Returns a new Mat the caller owns, sized to the frame, or null for None and any type without
    /// a case.
    /// </summary>
    private Mat CreateBackground(Mat frame)
    {
        if (frame == null || frame.IsDisposed || frame.Empty())
            return null;

        Size size = frame.Size();
        
        // Create background based on type
        switch (_backgroundType)
        {
            case BackgroundType.Blur:
                try
                {
                    // For example, strength 0 becomes 1, 8 becomes 9 and 51 stays 51; Gaussian
                    // kernels must be odd and positive.
                    int kernelSize = _blurStrength;
                    if (kernelSize < 1)
                        kernelSize = 1;
                        
                    if (kernelSize % 2 == 0)
                        kernelSize++;
                        
                    // Reflect101 mirrors pixels at the edges, so the blur does not pull in a dark
                    // border.
                    return frame.GaussianBlur(new Size(kernelSize, kernelSize), 0, 0, BorderTypes.Reflect101);
                }
                catch (Exception ex)
                {
                    Log($"Error creating blur background: {ex.Message}", LogLevel.Error);
                    return frame.Clone();
                }

            case BackgroundType.Image:
                // Use cached background if size matches
                lock (_backgroundLock)
                {
                    try
                    {
                        // The resize is redone when the cache is missing or disposed, when the
                        // frame size changes (for example from 640x480 to 1280x720) or when a new
                        // image path was set.
                        if (_cachedImageBackground == null || _cachedImageBackground.IsDisposed || !_cachedFrameSize.Equals(size) || _cachedImageBackgroundPath != _backgroundImagePath)
                        {
                            _cachedImageBackground?.Dispose();
                            if (_backgroundImage != null && !_backgroundImage.IsDisposed && !_backgroundImage.Empty())
                            {
                                _cachedImageBackground = _backgroundImage.Resize(size, 0, 0, InterpolationFlags.Linear);
                                _cachedImageBackgroundPath = _backgroundImagePath;
                                _cachedFrameSize = size;
                            }
                            else
                            {
                                // No background image loaded, create blue background
                                _cachedImageBackground = new Mat(size, MatType.CV_8UC3, Scalar.Blue);
                            }
                        }
                        // A clone is returned so the caller can dispose its copy while the cache
                        // is reused for later frames.
                        return _cachedImageBackground?.Clone() ?? new Mat(size, MatType.CV_8UC3, Scalar.Blue);
                    }
                    catch (Exception ex)
                    {
                        Log($"Error creating image background: {ex.Message}", LogLevel.Error);
                        return new Mat(size, MatType.CV_8UC3, Scalar.Blue);
                    }
                }

            // The hex text is parsed as an int and passed to Color.FromArgb, whose top byte is
            // alpha and is not used. For example "#FF8000" gives R=255, G=128, B=0, written as
            // Scalar(0,128,255) because OpenCV stores colours as BGR. A code that fails to parse
            // is logged and replaced by blue.
            case BackgroundType.Color:
                try
                {
                    if (_backgroundColorCode == null)
                    {
                        return new Mat(frame.Size(), MatType.CV_8UC3, Scalar.Blue);
                    }

                    // Convert hex color code to BGR
                    Color color = Color.FromArgb(Convert.ToInt32(_backgroundColorCode.TrimStart('#'), 16));
                    
                    // Create and return solid color background
                    return new Mat(frame.Size(), MatType.CV_8UC3, new Scalar(color.B, color.G, color.R));
                }
                catch (Exception ex)
                {
                    Log($"Error creating color background: {ex.Message}", LogLevel.Error);
                    return new Mat(frame.Size(), MatType.CV_8UC3, Scalar.Blue);
                }

            // BackgroundType.None and any other unlisted type end here; ProcessFrame has already
            // returned for None.
            default:
                return null;
        }
    }

    /// <summary>
    /// ConvertTo computes pixel*alpha+beta and clamps to 0..255. At intensity 0.5, alpha is 1.15
    /// and beta is 10, so 100 becomes 125 and 220 reaches 263, which is clamped to 255.
    /// </summary>
    private Mat ApplyLightingEnhancement(Mat frame, float intensity)
    {
        if (frame == null || frame.Empty())
            return frame.Clone();

        Mat enhanced = new Mat();
        try
        {
            // Apply natural lighting enhancement
            // 1. Slight brightness and contrast adjustment
            double alpha = 1.0 + intensity * 0.3; // Contrast multiplier (1.0 - 1.3)
            double beta = intensity * 20; // Brightness offset (0 - 20)
            frame.ConvertTo(enhanced, -1, alpha, beta);
            
            // 2. Apply subtle CLAHE for local contrast enhancement (only for high intensity)
            if (intensity > 0.6f)
            {
                // CLAHE runs only above intensity 0.6 (0.7 gets it, 0.5 does not). It works on the
                // Y (brightness) channel alone, so hue and saturation are kept, with clip limit
                // 2.0 over an 8x8 grid of tiles.
                Mat yuv = new Mat();
                Cv2.CvtColor(enhanced, yuv, ColorConversionCodes.BGR2YUV);
                
                // Split YUV channels
                Mat[] yuvChannels;
                Cv2.Split(yuv, out yuvChannels);
                
                // Apply CLAHE only to Y channel
                CLAHE clahe = Cv2.CreateCLAHE(2.0, new Size(8, 8));
                Mat clahedY = new Mat();
                clahe.Apply(yuvChannels[0], clahedY);
                // Split allocated this channel, so it is freed before the CLAHE output takes its
                // place in the array.
                yuvChannels[0].Dispose();
                yuvChannels[0] = clahedY;
                
                // Merge back
                Cv2.Merge(yuvChannels, yuv);
                Mat result = new Mat();
                Cv2.CvtColor(yuv, result, ColorConversionCodes.YUV2BGR);
                
                // Clean up and set enhanced
                enhanced.Dispose();
                yuv.Dispose();
                foreach (var ch in yuvChannels) ch?.Dispose();
                clahedY.Dispose();
                clahe.Dispose();
                enhanced = result;
            }
            
            return enhanced;
        }
        catch (Exception ex)
        {
            Log($"Error in lighting enhancement: {ex.Message}", LogLevel.Error);
            enhanced?.Dispose();
            return frame.Clone();
        }
    }

    /// <summary>
    /// Smooths the frame with a small Gaussian blur and mixes it back in, then returns a clone so
    /// the reusable buffers are never handed to the caller. The buffers are not locked, so calls
    /// from two threads at once would share them.
    /// </summary>
    private Mat ApplyBeautify(Mat frame, float intensity)
    {
        // Checking _beautifyEnabled again means a call made after SetBeautify(false) returns an
        // unmodified clone.
        if (frame == null || frame.Empty() || !_beautifyEnabled)
            return frame.Clone();

        try
        {
            Size size = frame.Size();
            
            // Validate disposal state first
            if (_reusableBeautified?.IsDisposed ?? false)
            {
                _reusableBeautified = null;
            }
            if (_reusableBlurred?.IsDisposed ?? false)
            {
                _reusableBlurred = null;
            }
            
            // Ensure reusable beautify Mat is valid and matches size
            if (_reusableBeautified == null || _reusableBeautified.Size() != size)
            {
                _reusableBeautified?.Dispose();
                _reusableBeautified = new Mat(size, frame.Type());
            }
            
            if (_reusableBlurred == null || _reusableBlurred.Size() != size)
            {
                _reusableBlurred?.Dispose();
                _reusableBlurred = new Mat(size, frame.Type());
            }
            
            // Create smoothed version
            int blurAmount = (int)(3.0f + intensity * 2); // Gentler: 3-5 pixel kernel
            // For example, intensity 0.2 gives (int)3.4 = 3, 0.5 gives 4 which is bumped to 5, and
            // 1.0 gives 5, so the kernel is always 3 or 5.
            if (blurAmount % 2 == 0) blurAmount++; // Ensure odd number
            Cv2.GaussianBlur(frame, _reusableBlurred, new Size(blurAmount, blurAmount), 0);
            
            // Blend the smoothed version with original to reduce heavy smoothing
            if (intensity < 1.0f)
            {
                // Computes frame*(1-i) + blurred*i; at i = 0.25 the output is 75% original and 25%
                // blurred.
                Cv2.AddWeighted(frame, 1.0 - intensity, _reusableBlurred, intensity, 0, _reusableBeautified);
            }
            else
            {
                _reusableBlurred.CopyTo(_reusableBeautified);
            }
            
            // Return a clone to avoid reference issues with the reusable Mat
            return _reusableBeautified.Clone();
        }
        catch (Exception ex)
        {
            Log($"Error in beautify enhancement: {ex.Message}", LogLevel.Error);
            return frame.Clone();
        }
    }

    /// <summary>
    /// Alpha-composites the foreground over the background, with the 8-bit mask scaled to 0..1. For
    /// example, mask 128 gives 0.502, so foreground 200 and background 40 give 200*0.502 + 40*0.498
    /// ≈ 120.
    /// </summary>
    private Mat ApplyMaskOptimized(Mat foreground, Mat background, Mat mask)
    {
        // Validate inputs
        if (foreground == null || foreground.IsDisposed || foreground.Empty() ||
            background == null || background.IsDisposed || background.Empty() ||
            mask == null || mask.IsDisposed || mask.Empty())
        {
            // If any input is unusable, the foreground is returned unblended as a new Mat.
            return foreground?.Clone() ?? new Mat();
        }

        // The whole blend holds _maskLock because the float buffers below are shared instance
        // state.
        lock (_maskLock)
        {
            try
            {
                // Ensure all same size and type
                Mat bg = background;
                Mat msk = mask;
                bool bgResized = false;
                bool mskResized = false;

                // The background and mask are resized to the foreground with linear interpolation.
                // The flags mark which Mats are temporaries, so only those are disposed and the
                // caller's Mats are left alone.
                if (foreground.Size() != background.Size() || foreground.Size() != mask.Size())
                {
                    if (foreground.Size() != background.Size())
                    {
                        bg = background.Resize(foreground.Size(), 0, 0, InterpolationFlags.Linear);
                        bgResized = true;
                    }
                    if (foreground.Size() != mask.Size())
                    {
                        msk = mask.Resize(foreground.Size(), 0, 0, InterpolationFlags.Linear);
                        mskResized = true;
                    }
                }

                // Convert to float for quality processing
                Size size = foreground.Size();

                // Re-initialize reusable Mats if disposed or size mismatch
                if (_reusableFloatMask == null || _reusableFloatMask.IsDisposed || !_reusableFloatMask.Size().Equals(size))
                {
                    // Each buffer is reallocated only when it is missing, disposed or the wrong
                    // size, such as after a change in camera resolution.
                    _reusableFloatMask?.Dispose();
                    _reusableFloatMask = new Mat(size, MatType.CV_32FC1);
                }
                
                if (_reusableMask3Channel == null || _reusableMask3Channel.IsDisposed || !_reusableMask3Channel.Size().Equals(size))
                {
                    _reusableMask3Channel?.Dispose();
                    _reusableMask3Channel = new Mat(size, MatType.CV_32FC3);
                }
                if (_reusableForegroundF == null || _reusableForegroundF.IsDisposed || !_reusableForegroundF.Size().Equals(size))
                {
                    _reusableForegroundF?.Dispose();
                    _reusableForegroundF = new Mat(size, MatType.CV_32FC3);
                }
                if (_reusableBackgroundF == null || _reusableBackgroundF.IsDisposed || !_reusableBackgroundF.Size().Equals(size))
                {
                    _reusableBackgroundF?.Dispose();
                    _reusableBackgroundF = new Mat(size, MatType.CV_32FC3);
                }
                if (_reusableBlended == null || _reusableBlended.IsDisposed || !_reusableBlended.Size().Equals(size))
                {
                    _reusableBlended?.Dispose();
                    _reusableBlended = new Mat(size, MatType.CV_32FC3);
                }

                // Convert reusable
                msk.ConvertTo(_reusableFloatMask, MatType.CV_32FC1, 1.0 / 255.0);
                // The one-channel weights are copied into three channels so Multiply can weight B,
                // G and R element by element.
                Cv2.Merge(new Mat[] { _reusableFloatMask, _reusableFloatMask, _reusableFloatMask }, _reusableMask3Channel);
                
                // Scaling both images by 1/255 puts them in the same 0..1 range as the mask, so
                // the weighted sum stays within 0..1.
                foreground.ConvertTo(_reusableForegroundF, MatType.CV_32FC3, 1.0 / 255.0);
                bg.ConvertTo(_reusableBackgroundF, MatType.CV_32FC3, 1.0 / 255.0);
                
                // Blend: foreground * mask + background * (1 - mask)
                Cv2.Multiply(_reusableForegroundF, _reusableMask3Channel, _reusableForegroundF);
                // Subtracting from Scalar.All(1.0) gives 1 - mask for each element, so background
                // weight and foreground weight always sum to 1.
                Cv2.Multiply(_reusableBackgroundF, Scalar.All(1.0) - _reusableMask3Channel, _reusableBackgroundF);
                Cv2.Add(_reusableForegroundF, _reusableBackgroundF, _reusableBlended);
                
                // Convert back to 8-bit
                Mat result = new Mat();
                // Multiplying by 255 restores 8-bit values; ConvertTo rounds and clamps to 0..255.
                _reusableBlended.ConvertTo(result, MatType.CV_8UC3, 255.0);
                
                // Clean up temporary resized Mats
                if (bgResized) bg?.Dispose();
                if (mskResized) msk?.Dispose();
                
                return result;
            }
            catch (Exception ex)
            {
                Log($"Error applying optimized mask: {ex.Message}", LogLevel.Error);
                return foreground?.Clone() ?? new Mat();
            }
        }
    }

    /// <summary>
    /// Errors during disposal are logged and not rethrown. The fields are not set to null
    /// afterwards.
    /// </summary>
    public void Dispose()
    {
        // Thread-safe disposal
        lock (_backgroundLock)
        {
            lock (_maskLock)
            {
                try
                {
                    _segmentationService?.Dispose();
                    _backgroundImage?.Dispose();
                    _cachedImageBackground?.Dispose();
                    
                    // Dispose optimized processing Mats
                    _reusableFloatMask?.Dispose();
                    _reusableMask3Channel?.Dispose();
                    _reusableForegroundF?.Dispose();
                    _reusableBackgroundF?.Dispose();
                    _reusableBlended?.Dispose();
                    _reusableBeautified?.Dispose();
                    _reusableBlurred?.Dispose();
                }
                catch (Exception ex)
                {
                    Log($"Error during disposal: {ex.Message}", LogLevel.Error);
                }
            }
        }
    }
}
