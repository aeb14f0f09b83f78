/*
 * Runs a half-precision ONNX matting model frame by frame and produces an 8-bit, single-channel
 * foreground mask sized like the input frame. The constructor picks an ONNX Runtime session
 * (DirectML, then CUDA, then CPU, then bare default options) and reads the model input size from
 * metadata. Only after that does it size four recurrent state tensors, so that order must be kept.
 * GetMask resizes a frame to the model size and times the work. It calls Process, which swaps BGR
 * to RGB, packs the pixels into a [1,3,H,W] Float16 tensor scaled to 0..1, runs the session with
 * the saved states, keeps the returned states for the next frame and turns the pha output into a
 * 0..255 mask. Because states carry over between calls, frames of one sequence must go through one
 * instance in order; GetMask turns failures and empty results into an all-black mask of the
 * frame's size.
 */
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.IO;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Numerics;

namespace Dalriria.CamHelper
{
    /// <summary>
    /// Implements the RVM (Robust Video Matting) FP16 model for video matting.
    /// </summary>
    public class RVMSegmentationFp16 : IRVMSegmentationService, IDisposable
    {
        // Named constants for input/output tensor names
        private const string INPUT_SRC_NAME = "src";
        /// <summary>
        /// These names must match the graph's input names exactly; Process binds the frame tensor,
        /// the four state tensors and the ratio tensor to them on every run.
        /// </summary>
        private const string INPUT_R1I_NAME = "r1i";
        private const string INPUT_R2I_NAME = "r2i";
        private const string INPUT_R3I_NAME = "r3i";
        private const string INPUT_R4I_NAME = "r4i";
        private const string INPUT_DOWNSAMPLE_RATIO_NAME = "downsample_ratio";
        
        /// <summary>
        /// These are the output names passed to Session.Run; each rNo output is cloned into the
        /// field that is fed back through the rNi input with the same number on the next frame.
        /// </summary>
        private const string OUTPUT_PHA_NAME = "pha";
        private const string OUTPUT_FGR_NAME = "fgr";
        private const string OUTPUT_R1O_NAME = "r1o";
        private const string OUTPUT_R2O_NAME = "r2o";
        private const string OUTPUT_R3O_NAME = "r3o";
        private const string OUTPUT_R4O_NAME = "r4o";

        // Configured session
        private readonly InferenceSession _session;
        
        // Member variables
        private bool _disposed = false;
        /// <summary>
        /// Kept so every session attempt in the constructor (DirectML, CUDA, CPU, bare fallback)
        /// loads the same file.
        /// </summary>
        private readonly string _modelPath;
        
        // RVM recurrent states - initialized to model-appropriate sizes
        private DenseTensor<Float16> _r1;
        /// <summary>
        /// These and the tensor above are fed in as inputs and replaced by the model's outputs
        /// after each successful run; they start zero-filled from InitializeRecurrentStates and are
        /// rebuilt the same way by Reset.
        /// </summary>
        private DenseTensor<Float16> _r2;
        private DenseTensor<Float16> _r3;
        private DenseTensor<Float16> _r4;
        
        // Model input dimensions (set from metadata)
        private int _modelInputWidth = 640;
        /// <summary>
        /// The width above and this height stay at 640x360 unless LogModelDetails finds positive
        /// fixed sizes in the src input metadata; they set the resize target in GetMask and
        /// PreprocessInputImage and the fallback state shapes.
        /// </summary>
        private int _modelInputHeight = 360;
        
        // For smoothing masks over time
        private Mat _lastMask = null;
        
        // Performance tracking
        private long _lastProcessTime = 0;
        
        // Mat pool and working buffers
        private readonly MatPool _matPool;
        /// <summary>
        /// One float array per frame size, created on first request by GetWorkingBuffer and kept
        /// for the object's lifetime.
        /// </summary>
        private readonly Dictionary<Size, float[]> _workingBuffers;

        // Reusable tensor for downsample ratio (single element)
        private DenseTensor<float> _downsampleRatioTensor = new DenseTensor<float>(new float[] { 0.12f }, new[] { 1 });
        /// <summary>
        /// Starts at 0.12 together with the tensor above, but GetMask sets both to 1 on every call,
        /// so 0.12 is only sent when Process is called directly before any GetMask call.
        /// </summary>
        private float _downsampleRatio = 0.12f; // Track current ratio value

        // Background blur cache
        private Mat _cachedBlurredBackground = null;
        private int _lastBlurKernel = -1;
        private Size _lastFrameSize;

        // Background image cache
        private Mat _resizedBackgroundImage = null;
        private Size _lastBackgroundSize;

        // Color background cache
        private Mat _blueBackground = null;
        private Mat _blackBackground = null;

        // Buffer caching fields
        private Mat _outputMat = null;           // Reusable output matrix
        private Mat _foregroundMasked = null;    // Cached foreground with mask
        private Mat _backgroundMasked = null;    // Cached background with inverted mask
        private Mat _invertedMask = null;        // Cached inverted mask

        // Helper method to access CamHelper's logging system
        private static void Log(string message, LogLevel level = LogLevel.Info)
        {
            // If CamHelper.LogMessage is set, use it
            if (CamHelper.LogMessage != null)
            {
                // LogMessage is a static hook on CamHelper; when it is set every message from this
                // class goes through it with its level, otherwise the level is printed in brackets
                // before the text on the console.
                CamHelper.LogMessage(message, level);
            }
            else
            {
                // Fallback to console if LogMessage isn't set
                Console.WriteLine($"[{level}] {message}");
            }
        }

        /// <summary>
        /// Every step below runs inside the outer try, so any failure is logged with its full
        /// ToString text before being rethrown to the caller.
        /// </summary>
        public RVMSegmentationFp16(string modelPath, bool useGpu = true)
        {
            Log("[RVM Constructor] Initializing...", LogLevel.Info);
            
            try // Add top-level try-catch
            {
                _modelPath = modelPath;
                // A null, empty or missing path ends construction with FileNotFoundException
                // before any pool or session is created.
                if (string.IsNullOrEmpty(_modelPath) || !File.Exists(_modelPath))
                {
                    Log($"[RVM Constructor Error] Model file not found: {_modelPath}", LogLevel.Info);
                    throw new FileNotFoundException($"RVM ONNX FP16 model file not found at {_modelPath}");
                }
                Log($"[RVM Constructor] Model path: {_modelPath}", LogLevel.Info);
                
                // Initialize resource pools
                _matPool = new MatPool();
                _workingBuffers = new Dictionary<Size, float[]>();
                
                // Create session options based on whether to use GPU
                SessionOptions createdOptions = new SessionOptions
                {
                    GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                    EnableCpuMemArena = true,
                    EnableMemoryPattern = true,
                    ExecutionMode = ExecutionMode.ORT_PARALLEL,
                    // Tune threading for CPU
                    InterOpNumThreads = Environment.ProcessorCount,
                    IntraOpNumThreads = Environment.ProcessorCount
                };

                // Holds a GPU-backed session when DirectML or CUDA succeeds; it is either adopted
                // as _session below or disposed in the finally block.
                InferenceSession dmlSession = null;

                // Check if GPU is requested and try different GPU providers in priority order
                if (useGpu)
                {
                    Log("[RVM Constructor] Attempting to use GPU acceleration...", LogLevel.Info);
                    // Stays false when both GPU attempts throw, which switches createdOptions to
                    // the CPU settings further down.
                    bool gpuInitialized = false;
                    
                    // Try DirectML first (works on AMD, NVIDIA, Intel GPUs)
                    try {
                        // GPU sessions use sequential execution and leave thread counts unset,
                        // unlike the parallel, ProcessorCount-threaded CPU options above.
                        SessionOptions dmlOptions = new SessionOptions
                        {
                            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                            EnableCpuMemArena = true,
                            EnableMemoryPattern = true,
                            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL
                        };
                        
                        // Add DirectML provider
                        dmlOptions.AppendExecutionProvider_DML();
                        Log("[RVM Constructor] Attempting DirectML initialization...", LogLevel.Info);
                        
                        // If provider registration or model loading throws here, the success lines
                        // are skipped, gpuInitialized stays false and the CUDA attempt runs.
                        dmlSession = new InferenceSession(_modelPath, dmlOptions);
                        // createdOptions is only used below when no session exists yet, so
                        // updating it after success does not build a second session.
                        createdOptions = dmlOptions;
                        Log("[RVM Constructor] SUCCESS: DirectML provider initialized.", LogLevel.Info);
                        gpuInitialized = true;
                    } 
                    catch (Exception ex) {
                        Log($"[RVM Constructor] DirectML initialization failed: {ex.Message}", LogLevel.Error);
                        dmlSession?.Dispose();
                        
                        // Try CUDA for NVIDIA GPUs as fallback
                        try {
                            // Tried only after DirectML throws; the settings match the DirectML
                            // options apart from the provider.
                            SessionOptions cudaOptions = new SessionOptions
                            {
                                GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                                EnableCpuMemArena = true,
                                EnableMemoryPattern = true,
                                ExecutionMode = ExecutionMode.ORT_SEQUENTIAL
                            };
                            
                            // Add CUDA provider
                            cudaOptions.AppendExecutionProvider_CUDA();
                            Log("[RVM Constructor] Attempting CUDA initialization...", LogLevel.Info);
                            
                            dmlSession = new InferenceSession(_modelPath, cudaOptions);
                            createdOptions = cudaOptions;
                            Log("[RVM Constructor] SUCCESS: CUDA provider initialized.", LogLevel.Info);
                            gpuInitialized = true;
                        }
                        catch (Exception cudaEx) {
                            Log($"[RVM Constructor] CUDA initialization failed: {cudaEx.Message}", LogLevel.Error);
                            dmlSession?.Dispose();
                        }
                    }
                    
                    // If all GPU initializations failed, fall back to CPU
                    if (!gpuInitialized)
                    {
                        // Reached only when useGpu is true and both providers failed; when useGpu
                        // is false, the CPU options built first are still in createdOptions.
                        Log("[RVM Constructor] WARNING: GPU acceleration failed. Using CPU fallback.", LogLevel.Error);
                        Log("[RVM Constructor] For DirectML: Check Windows 10/11 and graphics drivers", LogLevel.Info);
                        Log("[RVM Constructor] For CUDA: Check NVIDIA drivers and CUDA runtime", LogLevel.Info);
                        
                        // Reset to CPU options
                        createdOptions = new SessionOptions
                        {
                            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                            EnableCpuMemArena = true,
                            EnableMemoryPattern = true,
                            ExecutionMode = ExecutionMode.ORT_PARALLEL,
                            // Tune threading for CPU
                            InterOpNumThreads = Environment.ProcessorCount,
                            IntraOpNumThreads = Environment.ProcessorCount
                        };
                    }
                }

                // Use the GPU session if one was created, otherwise create one with the configured options
                try
                {
                    try
                    {
                        Log("[ONNX Optimization] Creating inference session...", LogLevel.Info);
                        // The ?? keeps an existing GPU session; clearing dmlSession right after
                        // hands ownership to _session so the finally block does not dispose the
                        // live session.
                        _session = dmlSession ?? new InferenceSession(_modelPath, createdOptions);
                        dmlSession = null;
                    }
                    catch (Exception ex)
                    {
                        Log($"[RVM Constructor] CRITICAL: Session creation failed: {ex.Message}", LogLevel.Error);
                        
                        // Try to create session with very basic settings as fallback
                        try
                        {
                            Log("[RVM Constructor] Attempting fallback with minimal options...", LogLevel.Info);
                            // Default SessionOptions are the last resort; if this also throws, the
                            // inner throw rethrows fallbackEx and the outer catch logs it again
                            // before it leaves the constructor.
                            SessionOptions basicOptions = new SessionOptions();
                            _session = new InferenceSession(_modelPath, basicOptions);
                            Log("[RVM Constructor] Fallback initialization successful", LogLevel.Info);
                        }
                        catch (Exception fallbackEx)
                        {
                            Log($"[RVM Constructor] FATAL: Fallback initialization failed: {fallbackEx.Message}", LogLevel.Error);
                            throw;
                        }
                    }
                }
                finally
                {
                    // Non-null here only when the adoption step above did not reach the line that
                    // clears dmlSession.
                    dmlSession?.Dispose();
                }
                
                // Log which execution provider is being used
                Log("[RVM Constructor] Execution providers information:", LogLevel.Info);
                // When GPU was not requested, DetectGpuUsage is not called. _lastProcessTime is
                // still 0 at this point, so only its session-text and DLL checks can report a GPU.
                bool isUsingGpu = useGpu && DetectGpuUsage();
                Log($"    - Using GPU acceleration: {(isUsingGpu ? "Yes" : "No")}", LogLevel.Info);
                
                LogOnnxRuntimeVersion();
                Log("[RVM Constructor] InferenceSession created successfully.", LogLevel.Info);

                // LogModelDetails must run before InitializeRecurrentStates because it may
                // overwrite _modelInputWidth and _modelInputHeight, which the fallback state
                // shapes are computed from.
                LogModelDetails();
                InitializeRecurrentStates(); // Initialize states based on model output metadata
                
                Log("[RVM Constructor] Initialization complete.", LogLevel.Info);

                // Enable OpenCV optimizations
                if (Cv2.UseOptimized())
                {
                    // This call is made only when UseOptimized already reports true.
                    Cv2.SetUseOptimized(true);
                    Log("[OpenCV Optimization] OpenCV optimizations enabled", LogLevel.Info);
                }
                
                // Set optimal number of threads for OpenCV
                int numThreads = Math.Min(Environment.ProcessorCount, 8); // Cap at 8 to avoid overhead
                // For example, 16 logical processors give 8 threads and 4 give 4. OpenCV's thread
                // count is a process-wide setting, not one per instance.
                Cv2.SetNumThreads(numThreads);
                Log($"[OpenCV Optimization] OpenCV threads set to {numThreads}", LogLevel.Info);
            }
            catch (Exception ex) // Catch any other unexpected errors from constructor
            {
                 Log($"[RVM Constructor Error] Exception: {ex.ToString()}", LogLevel.Error);
                 throw; // Re-throw if constructor fails critically
            }
        }
        
        /// <summary>
        /// Returns true on the first of three checks that matches: a GPU-related word in the
        /// session's ToString text, the DirectML runtime DLL beside the ONNX Runtime assembly, or a
        /// last GetMask total between 1 and 99 ms. The DLL check looks only at the file on disk,
        /// not at which provider the session was built with.
        /// </summary>
        private bool DetectGpuUsage()
        {
            try
            {
                // Check if the session metadata indicates GPU usage
                if (_session != null)
                {
                    // Try different ways to detect if GPU is being used
                    // 1. Check provider names in session
                    var sessionString = _session.ToString();
                    // Matching is case-sensitive apart from the explicit lowercase "cuda" entry.
                    if (sessionString.Contains("CUDA") || sessionString.Contains("DirectML") || 
                        sessionString.Contains("GPU") || sessionString.Contains("Dml") || 
                        sessionString.Contains("cuda"))
                    {
                        Log("[RVM] GPU-related terms found in session info", LogLevel.Info);
                        return true;
                    }
                    
                    // 2. Check whether the DirectML runtime library is present
                    if (System.IO.File.Exists(System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(typeof(InferenceSession).Assembly.Location),
                        "Microsoft.ML.OnnxRuntime.DirectML.dll")))
                    {
                        Log("[RVM] DirectML DLL found, assuming GPU is available", LogLevel.Info);
                        return true;
                    }
                    
                    // 3. Try to detect based on processing time (DirectML would be much faster)
                    if (_lastProcessTime > 0 && _lastProcessTime < 100)
                    {
                        // For example, a previous GetMask total of 40 ms passes; 0 (nothing
                        // processed yet) and 100 ms or more do not.
                        Log("[RVM] Processing time is fast enough to suggest GPU acceleration", LogLevel.Info);
                        return true;
                    }
                }
                
                // If we get here, we couldn't detect GPU usage
                Log("[RVM] No GPU providers detected. Using CPU execution.", LogLevel.Info);
                return false;
            }
            catch (Exception ex)
            {
                Log($"[RVM] Error in GPU detection: {ex.Message}", LogLevel.Error);
                return false; // Default to not using GPU if detection fails
            }
        }

        /// <summary>
        /// Besides logging, this is the only place the model input size is learned: a 4-D src input
        /// with positive height at index 2 and width at index 3 replaces the defaults, so
        /// [1,3,480,640] gives 640x480. Dynamic axes, which ONNX Runtime reports as -1, leave the
        /// 640x360 defaults in place.
        /// </summary>
        private void LogModelDetails()
        {
            Log("[RVM LogModelDetails] Logging model metadata...", LogLevel.Info);
            Log("RVM FP16 Model Input Metadata:", LogLevel.Info);
            if (_session == null || _session.InputMetadata == null) {
                Log("    Session or InputMetadata is null.", LogLevel.Info);
                // Returning here leaves the default 640x360 size and skips the output listing.
                return;
            }
            foreach (var inputMeta in _session.InputMetadata) {
                Log($"    Input: {inputMeta.Key}, Shape: {string.Join(",", inputMeta.Value.Dimensions)}, Type: {inputMeta.Value.ElementType}", LogLevel.Info);
                if (inputMeta.Key == INPUT_SRC_NAME && inputMeta.Value.Dimensions.Length == 4) {
                    var srcMeta = inputMeta.Value.Dimensions;
                    if (srcMeta[2] > 0 && srcMeta[3] > 0) { // Ensure valid positive dimensions
                        _modelInputHeight = srcMeta[2];
                        _modelInputWidth = srcMeta[3];
                        Log($"    Using model input dimensions from metadata: {_modelInputWidth}x{_modelInputHeight}", LogLevel.Info);
                    }
                }
            }
            Log("RVM FP16 Model Output Metadata:", LogLevel.Info);
            if (_session.OutputMetadata == null) {
                Log("    OutputMetadata is null.", LogLevel.Info);
                return;
            }
            foreach (var outputMeta in _session.OutputMetadata) {
                Log($"    Output: {outputMeta.Key}, Shape: {string.Join(",", outputMeta.Value.Dimensions)}, Type: {outputMeta.Value.ElementType}", LogLevel.Info);
            }
             Log("[RVM LogModelDetails] Metadata logging complete.", LogLevel.Info);
        }

        /// <summary>
        /// Builds four zero-filled Float16 tensors whose shapes come from the r1o..r4o output
        /// metadata, because each state goes back in through the matching input; the computed
        /// shapes below are used only for an output the metadata lacks.
        /// </summary>
        private void InitializeRecurrentStates()
        {
            Log("[RVM InitializeRecurrentStates] Initializing...", LogLevel.Verbose);
            
            // Helper function to safely get dimensions with proper null handling
            int[] GetDimensionsSafely(string outputKey, int[] defaultDims)
            {
                if (_session.OutputMetadata.ContainsKey(outputKey) && 
                    _session.OutputMetadata[outputKey] != null &&
                    _session.OutputMetadata[outputKey].Dimensions != null)
                {
                    // ToArray makes a copy, so the clamping loops below do not alter the session's
                    // metadata.
                    return _session.OutputMetadata[outputKey].Dimensions.ToArray();
                }
                
                Log($"[RVM WARNING] Output metadata for {outputKey} is missing or null. Using default dimensions: [{string.Join(",", defaultDims)}].", LogLevel.Warning);
                return defaultDims;
            }
            
            // Calculate appropriate buffer sizes based on model input dimensions and typical downsampling ratios
            // RVM typically downsamples by factors of 1/4, 1/8, 1/16, and 1/32
            int r1Height = Math.Max(1, _modelInputHeight / 4);
            // With the default 360x640 input this gives r1 90x160, r2 45x80, r3 22x40 and r4
            // 11x20, since integer division truncates 22.5 and 11.25; Math.Max keeps each side at
            // least 1 for tiny inputs.
            int r1Width = Math.Max(1, _modelInputWidth / 4);
            int r2Height = Math.Max(1, _modelInputHeight / 8);
            int r2Width = Math.Max(1, _modelInputWidth / 8);
            int r3Height = Math.Max(1, _modelInputHeight / 16);
            int r3Width = Math.Max(1, _modelInputWidth / 16);
            int r4Height = Math.Max(1, _modelInputHeight / 32);
            int r4Width = Math.Max(1, _modelInputWidth / 32);
            
            // Ensure we have reasonable default dimensions for recurrent states
            int[] r1Dims = GetDimensionsSafely(OUTPUT_R1O_NAME, new[] { 1, 16, r1Height, r1Width });
            // The channel counts 16, 20, 40 and 64 appear only in these fallback shapes.
            int[] r2Dims = GetDimensionsSafely(OUTPUT_R2O_NAME, new[] { 1, 20, r2Height, r2Width });
            int[] r3Dims = GetDimensionsSafely(OUTPUT_R3O_NAME, new[] { 1, 40, r3Height, r3Width });
            int[] r4Dims = GetDimensionsSafely(OUTPUT_R4O_NAME, new[] { 1, 64, r4Height, r4Width });

            // Ensure no zero or negative dimensions
            for (int i = 0; i < r1Dims.Length; i++) r1Dims[i] = Math.Max(1, r1Dims[i]);
            // Dynamic axes come back as -1 or 0, so each dimension is raised to at least 1;
            // metadata of [1,16,-1,-1] becomes [1,16,1,1]. After the first successful run the
            // states take whatever shape the model returned.
            for (int i = 0; i < r2Dims.Length; i++) r2Dims[i] = Math.Max(1, r2Dims[i]);
            for (int i = 0; i < r3Dims.Length; i++) r3Dims[i] = Math.Max(1, r3Dims[i]);
            for (int i = 0; i < r4Dims.Length; i++) r4Dims[i] = Math.Max(1, r4Dims[i]);

            // Create tensors with safe dimensions
            _r1 = new DenseTensor<Float16>(r1Dims);
            // Each new DenseTensor, here and on the line above, starts with every element zero,
            // which is the starting state of a new sequence.
            _r2 = new DenseTensor<Float16>(r2Dims);
            _r3 = new DenseTensor<Float16>(r3Dims);
            _r4 = new DenseTensor<Float16>(r4Dims);
            
            Log($"Initialized recurrent states with dimensions (FP16):", LogLevel.Verbose);
            Log($"  r1: {string.Join(",", r1Dims)}", LogLevel.Verbose);
            Log($"  r2: {string.Join(",", r2Dims)}", LogLevel.Verbose);
            Log($"  r3: {string.Join(",", r3Dims)}", LogLevel.Verbose);
            Log($"  r4: {string.Join(",", r4Dims)}", LogLevel.Verbose);
            
            Log("[RVM InitializeRecurrentStates] Complete.", LogLevel.Verbose);
        }

        /// <summary>
        /// Process the input frame and return a segmentation mask.
        /// </summary>
        /// <param name="inputFrame">Input video frame</param>
        /// <returns>Segmentation mask with foreground as white (255) and background as black (0)</returns>
        public Mat Process(Mat inputFrame)
        {
            // Returns an empty Mat for null or empty input and for a missing or unreadable pha
            // output. If anything throws, it returns a black mask sized like inputFrame; otherwise
            // it returns the Mat from ConvertPhaTensorToMask, which the caller then owns.
            Log("[RVM Process] Method Entered.", LogLevel.Info);
            // This is the only path that throws out of Process; GetMask catches it and returns a
            // black mask instead.
            if (_disposed) { 
                Log("[RVM Process Error] Disposed.", LogLevel.Info); 
                throw new ObjectDisposedException(nameof(RVMSegmentationFp16)); 
            }
            if (inputFrame == null || inputFrame.Empty()) { 
                Log("[RVM Process Error] Input frame null/empty at method start.", LogLevel.Info); 
                return new Mat(); 
            }
            
            Log($"[RVM Process] Frame received. Size: {inputFrame.Size()}, Channels: {inputFrame.Channels()}.", LogLevel.Info);
            Mat preprocessedImage = null;

            try {
                Log("[RVM Process] Attempting PreprocessInputImage...", LogLevel.Info);
                // PreprocessInputImage resizes to the model size and swaps the channels; its
                // result is disposed on every exit path below.
                preprocessedImage = PreprocessInputImage(inputFrame);
                if (preprocessedImage == null || preprocessedImage.Empty()) { 
                    Log("[RVM Process Error] Preprocessed image null/empty.", LogLevel.Info); 
                    return new Mat();
                }
                Log("[RVM Process] Preprocessing done.", LogLevel.Info);

                Log("[RVM Process] Attempting ConvertMatToTensorFp16...", LogLevel.Info);
                // The conversion reads 3 bytes per pixel, so the frame is expected to be 8-bit
                // with 3 channels at this point.
                var srcTensor = ConvertMatToTensorFp16(preprocessedImage); // Already has its own try-catch
                if (srcTensor == null) { 
                    Log("[RVM Process Error] srcTensor is null.", LogLevel.Info); 
                    preprocessedImage?.Dispose();
                    return new Mat();
                }
                Log("[RVM Process] ConvertMatToTensorFp16 done.", LogLevel.Info);

                // All six inputs are bound on every run: the new frame, the four states from the
                // previous run (zeros after construction or Reset), and whichever ratio tensor was
                // last assigned.
                var inputs = new List<NamedOnnxValue>
                {
                    NamedOnnxValue.CreateFromTensor(INPUT_SRC_NAME, srcTensor),
                    NamedOnnxValue.CreateFromTensor(INPUT_R1I_NAME, _r1),
                    NamedOnnxValue.CreateFromTensor(INPUT_R2I_NAME, _r2),
                    NamedOnnxValue.CreateFromTensor(INPUT_R3I_NAME, _r3),
                    NamedOnnxValue.CreateFromTensor(INPUT_R4I_NAME, _r4),
                    NamedOnnxValue.CreateFromTensor(INPUT_DOWNSAMPLE_RATIO_NAME, _downsampleRatioTensor)
                };
                 Log("[RVM Process] Inputs prepared.", LogLevel.Info);

                var outputNames = new List<string> { OUTPUT_PHA_NAME, OUTPUT_R1O_NAME, OUTPUT_R2O_NAME, OUTPUT_R3O_NAME, OUTPUT_R4O_NAME };
                // fgr is requested only when the model declares it, so a model without that output
                // still runs.
                if (_session.OutputMetadata.ContainsKey(OUTPUT_FGR_NAME)) { 
                    outputNames.Add(OUTPUT_FGR_NAME); 
                }

                Log("[RVM Process] Running session...", LogLevel.Info);
                // Disposing results releases the output tensors, so anything kept past this block
                // has to be copied first.
                using (var results = _session.Run(inputs, outputNames))
                {
                    Log("[RVM Process] Session run completed.", LogLevel.Info);
                    Tensor<Float16> phaTensor = null;
                    var phaOutput = results.FirstOrDefault(r => r.Name == OUTPUT_PHA_NAME);

                    // A missing or non-Float16 pha output leads to an early empty Mat and leaves
                    // the recurrent states from the previous frame untouched.
                    if (phaOutput != null) { 
                        Log($"[RVM Process] Found output '{OUTPUT_PHA_NAME}', actual ElementType: {phaOutput.ElementType}", LogLevel.Info); 
                        try { 
                            phaTensor = phaOutput.AsTensor<Float16>(); 
                        } catch (Exception tensorEx) { 
                            Log($"[RVM Process Error] Failed to cast 'pha' to Tensor<Float16>: {tensorEx.Message}", LogLevel.Error);
                        } 
                    } else { 
                        Log($"[RVM Process Error] Output '{OUTPUT_PHA_NAME}' not found.", LogLevel.Info); 
                        preprocessedImage?.Dispose();
                        return new Mat();
                    }

                    if (phaTensor == null) { 
                        Log($"[RVM Process Error] phaTensor is null, possibly due to cast failure or it not being found.", LogLevel.Info); 
                        preprocessedImage?.Dispose();
                        return new Mat();
                    }
                    
                    Log($"[RVM Process] phaTensor extracted. Dimensions: {string.Join(",", phaTensor.Dimensions.ToString())}.", LogLevel.Info);

                    // Clone copies each state out of results before they are disposed. Because
                    // this runs only after pha has been validated, a frame without a usable pha
                    // does not advance the states. First throws if an output is absent, which the
                    // catch below turns into a black mask.
                    _r1 = results.First(r => r.Name == OUTPUT_R1O_NAME).AsTensor<Float16>().Clone() as DenseTensor<Float16>;
                    _r2 = results.First(r => r.Name == OUTPUT_R2O_NAME).AsTensor<Float16>().Clone() as DenseTensor<Float16>;
                    _r3 = results.First(r => r.Name == OUTPUT_R3O_NAME).AsTensor<Float16>().Clone() as DenseTensor<Float16>;
                    _r4 = results.First(r => r.Name == OUTPUT_R4O_NAME).AsTensor<Float16>().Clone() as DenseTensor<Float16>;
                    Log("[RVM Process] Recurrent states updated.", LogLevel.Info);

                    // The mask is sized to inputFrame; when called from GetMask that is already
                    // the model size, so no resize happens inside the conversion.
                    Mat mask = ConvertPhaTensorToMask(phaTensor, inputFrame.Size()); // Already has its own try-catch
                    Log($"[RVM Process] Mask conversion done. Mask empty: {mask.Empty()}, Size: {mask.Size()}.", LogLevel.Info);
                    
                    preprocessedImage?.Dispose();
                    return mask; 
                }
            }
            catch (Exception ex)
            {
                // Unlike the early returns above, this path returns a filled black mask rather
                // than an empty Mat.
                Log($"[RVM Process Error] CRITICAL EXCEPTION in Process: {ex.ToString()}", LogLevel.Error);
                preprocessedImage?.Dispose();
                
                // Return a black mask as fallback
                return new Mat(inputFrame.Size(), MatType.CV_8UC1, Scalar.All(0));
            }
        }

        /// <summary>
        /// Returns an RGB Mat at the model size, rented from _matPool, which the caller owns. The
        /// intermediate resize buffer goes back to the pool on every path, but the output buffer
        /// only when an exception occurs.
        /// </summary>
        private Mat PreprocessInputImage(Mat frame)
        {
            Mat resized = _matPool.Rent(new Size(_modelInputWidth, _modelInputHeight), frame.Type());
            Mat converted = _matPool.Rent(new Size(_modelInputWidth, _modelInputHeight), frame.Type());
            
            try
            {
                // INTER_AREA averages source pixels when shrinking; when GetMask has already
                // resized the frame to this size, the call keeps the size unchanged.
                Cv2.Resize(frame, resized, new Size(_modelInputWidth, _modelInputHeight), 
                    0, 0, InterpolationFlags.Area);
                
                // Convert BGR to RGB as required by RVM model
                Cv2.CvtColor(resized, converted, ColorConversionCodes.BGR2RGB);
                
                return converted;
            }
            catch 
            {
                _matPool.Return(converted);
                throw;
            }
            finally 
            { 
                // Return temporary resize buffer to pool
                _matPool.Return(resized); 
            }
        }

        /// <summary>
        /// Produces a planar [1,3,H,W] Float16 tensor with values in 0..1 from interleaved 8-bit
        /// pixels, keeping the Mat's channel order (RGB after preprocessing). Rows run in parallel
        /// and each one writes only its own y slice of the tensor.
        /// </summary>
        private unsafe DenseTensor<Float16> ConvertMatToTensorFp16(Mat image)
        {
            if (image == null || image.Empty())
            {
                Log("[RVM] ConvertMatToTensorFp16: Invalid input image", LogLevel.Info);
                return null;
            }
            
            try
            {
                // Create tensor with proper dimensions [1, 3, H, W]
                var tensorDims = new[] { 1, 3, image.Height, image.Width };
                var inputTensor = new DenseTensor<Float16>(tensorDims);

                // Copy and normalize pixel values using direct memory access (much faster than indexer)
                byte* imageData = (byte*)image.DataPointer;
                // Step is the row length in bytes including any padding, so each row is located by
                // stride rather than by width*3.
                int stride = (int)image.Step();
                int width = image.Width;
                int height = image.Height;
                // Pixels are handled in chunks of Vector<float>.Count; where that is 8, a
                // 640-pixel row is 80 full chunks, while a 641-pixel row ends with a chunk of
                // count 1.
                int vectorSize = Vector<float>.Count;
                float scale = 1.0f / 255.0f;

                // Process in parallel by rows for better cache coherency
                Parallel.For(0, height, y => 
                {
                    byte* row = imageData + (y * stride);
                    // The scratch arrays are allocated inside the lambda, one set per row, so
                    // parallel rows never share them.
                    float[] rRow = new float[vectorSize];
                    float[] gRow = new float[vectorSize];
                    float[] bRow = new float[vectorSize];

                    for (int x = 0; x < width; x += vectorSize)
                    {
                        int count = Math.Min(vectorSize, width - x);
                        
                        // Load pixel values into vectors
                        for (int i = 0; i < count; i++)
                        {
                            // For example, pixel x=5 starts at byte 15, and a byte value of 128
                            // becomes 128/255 ≈ 0.502 before the Float16 cast.
                            int idx = (x + i) * 3;
                            rRow[i] = row[idx] * scale;
                            gRow[i] = row[idx + 1] * scale;
                            bRow[i] = row[idx + 2] * scale;
                        }
                        
                        Vector<float> rVector = new Vector<float>(rRow);
                        Vector<float> gVector = new Vector<float>(gRow);
                        Vector<float> bVector = new Vector<float>(bRow);
                        
                        // Store normalized values into tensor
                        for (int i = 0; i < count; i++)
                        {
                            inputTensor[0, 0, y, x + i] = (Float16)rRow[i];
                            inputTensor[0, 1, y, x + i] = (Float16)gRow[i];
                            inputTensor[0, 2, y, x + i] = (Float16)bRow[i];
                        }
                    }
                });

                return inputTensor;
            }
            catch (Exception ex)
            {
                // After any exception, the single-threaded version redoes the whole conversion
                // from the start.
                Log($"[RVM] ConvertMatToTensorFp16 error: {ex.Message}", LogLevel.Error);
                
                // Fallback to safe implementation on error
                return ConvertMatToTensorFp16Safe(image);
            }
        }
        
        // Sequential fallback implementation
        private unsafe DenseTensor<Float16> ConvertMatToTensorFp16Safe(Mat image)
        {
            // Uses the same layout and scaling as the parallel version but visits pixels and
            // channels one at a time: byte y*stride + x*3 + c holds channel c of pixel x.
            DenseTensor<Float16> inputTensor = new DenseTensor<Float16>(
                new[] { 1, 3, image.Height, image.Width });
                
            // Copy and normalize pixel values (0-255 to 0-1) on a single thread
            byte* imageData = (byte*)image.DataPointer;
            int stride = (int)image.Step();
            
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    for (int c = 0; c < 3; c++)
                    {
                        byte pixelValue = imageData[y * stride + x * 3 + c];
                        inputTensor[0, c, y, x] = (Float16)(pixelValue / 255.0f);
                    }
                }
            }
                
            return inputTensor;
        }

        /// <summary>
        /// Turns channel 0 of batch 0 of the alpha tensor into an 8-bit mask: each value is scaled
        /// by 255, clamped to 0..255 and truncated. The mask is then resized with INTER_AREA to
        /// originalFrameSize when the sizes differ. On success the returned Mat comes from _matPool
        /// and belongs to the caller.
        /// </summary>
        private unsafe Mat ConvertPhaTensorToMask(Tensor<Float16> phaTensor, Size originalFrameSize)
        {
            if (phaTensor == null)
            {
                Log("[RVM ConvertPhaTensorToMask Error] phaTensor is null.", LogLevel.Info);
                return new Mat(originalFrameSize, MatType.CV_8UC1, Scalar.Black);
            }
            
            try
            {
                Log($"[RVM ConvertPhaTensorToMask] phaTensor received. Dimensions: {string.Join(",", phaTensor.Dimensions.ToString())}.", LogLevel.Info);
                
                // Create a mask at the model's output resolution
                int[] dims = phaTensor.Dimensions.ToArray();
                // Indexes 2 and 3 of the tensor shape give the model's output height and width.
                int height = dims[2];
                int width = dims[3];
                
                // Rent the mask from the pool; it is returned in the finally block unless handed to the caller
                Mat mask = _matPool.Rent(new Size(width, height), MatType.CV_8UC1);
                Mat resizedMask = null;
                
                try
                {
                    unsafe
                {
                        byte* maskData = (byte*)mask.DataPointer;
                        int stride = (int)mask.Step();
                        int vectorSize = Vector<float>.Count;
                        Vector<float> scale = new Vector<float>(255.0f);
                        Vector<float> zero = Vector<float>.Zero;
                        Vector<float> max = new Vector<float>(255.0f);

                        // Process mask values in parallel with SIMD optimization
                        Parallel.For(0, height, y => 
                        {
                            byte* rowPtr = maskData + (y * stride);
                            // Each row gets its own buffer so that parallel rows do not overwrite
                            // each other's values.
                            float[] valueBuffer = new float[vectorSize];
                            
                            for (int x = 0; x < width; x += vectorSize)
                            {
                                int count = Math.Min(vectorSize, width - x);
                                
                                // Load values into buffer
                                for (int i = 0; i < count; i++)
                                {
                                    valueBuffer[i] = (float)phaTensor[0, 0, y, x + i];
                                }
                                
                                // Convert to SIMD vector
                                Vector<float> values = new Vector<float>(valueBuffer);
                                
                                // Apply mask: clamp(pha * 255, 0, 255)
                                values = Vector.Multiply(values, scale);
                                // For example, 0.6 becomes 153, 1.2 becomes 306 and is clamped to
                                // 255, and -0.1 becomes 0; the byte cast then drops any fraction,
                                // so 127.9 is stored as 127.
                                values = Vector.Min(Vector.Max(values, zero), max);
                                
                                // Store back to buffer and copy to mask
                                values.CopyTo(valueBuffer);
                                
                                for (int i = 0; i < count; i++)
                                {
                                    rowPtr[x + i] = (byte)valueBuffer[i];
                                }
                            }
                        });
                    }
                
                    // Resize mask to match original frame size if needed
                    if (mask.Size() != originalFrameSize)
                    {
                        // On this path the unscaled mask goes back to the pool in the finally
                        // block, and only the resized copy leaves the method.
                        resizedMask = _matPool.Rent(originalFrameSize, MatType.CV_8UC1);
                        
                        // Just use INTER_AREA resize directly for consistent behavior
                        Cv2.Resize(mask, resizedMask, originalFrameSize, 0, 0, InterpolationFlags.Area);
                        
                        return resizedMask; // Return the rented mask here
                    }
                    
                    // If we don't resize, return the mask rented from the pool
                    resizedMask = mask;
                    // Clearing the local stops the finally block from returning to the pool a Mat
                    // that now belongs to the caller.
                    mask = null; // Don't return it in the finally block
                    return resizedMask;
                }
                finally
                {
                    if (mask != null) _matPool.Return(mask);
                }
            }
            catch (Exception ex)
            {
                // A failure in the fast path is retried once with the safe version; an exception
                // there reaches the catch in Process.
                Log($"[RVM ConvertPhaTensorToMask] Error: {ex.Message}", LogLevel.Error);
                
                // Implement a safer fallback version
                return ConvertPhaTensorToMaskSafe(phaTensor, originalFrameSize);
            }
        }

        /// <summary>
        /// Writes raw alpha values into a float Mat and resizes it with bilinear interpolation.
        /// ConvertTo then multiplies by 255 with OpenCV's rounding and saturation, so 0.6 gives 153
        /// and anything above 1 gives 255. These Mats are created with new rather than rented from
        /// the pool.
        /// </summary>
        private unsafe Mat ConvertPhaTensorToMaskSafe(Tensor<Float16> phaTensor, Size originalFrameSize)
        {
            int[] dims = phaTensor.Dimensions.ToArray();
            int height = dims[2];
            int width = dims[3];
            
            // Create a float mask filled sequentially
            Mat mask = new Mat(height, width, MatType.CV_32FC1);
            
            float* maskData = (float*)mask.DataPointer;
            // Step is measured in bytes, so dividing by sizeof(float) gives the row length in
            // float elements.
            int stride = (int)mask.Step() / sizeof(float);
            
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Get single channel alpha values
                    maskData[y * stride + x] = (float)phaTensor[0, 0, y, x];
                }
            }
            
            // Resize the mask to the original frame size if needed
            Mat resizedMask = new Mat();
            // The resize runs even when the sizes already match, in which case it only copies the
            // data.
            Cv2.Resize(mask, resizedMask, originalFrameSize, 0, 0, InterpolationFlags.Linear);
            mask.Dispose();
            
            // Convert to binary image (0-255 range) for mask
            Mat binaryMask = new Mat();
            resizedMask.ConvertTo(binaryMask, MatType.CV_8UC1, 255.0);
            resizedMask.Dispose();
            
            return binaryMask;
        }

        /// <summary>
        /// Drops the carried-over states and rebuilds zero tensors with the same metadata rules
        /// used during construction; the model input size and the ratio tensor are left as they
        /// are.
        /// </summary>
        public void Reset()
        {
            Log("[RVM Reset] Called.", LogLevel.Info);
            _r1 = null; _r2 = null; _r3 = null; _r4 = null;
            InitializeRecurrentStates(); // This logs the new dimensions from metadata
        }

        // Implementation of IRVMSegmentationService interface method
        public Mat GetMask(Mat frame) 
        { 
            // With no frame there is no size to match, so a 1x1 black mask is returned.
            if (frame == null || frame.Empty())
            {
                Log($"[RVM GetMask] WARNING: Input frame is null or empty", LogLevel.Info);
                return new Mat(new Size(1, 1), MatType.CV_8UC1, Scalar.Black);
            }

            // Track performance
            long startTime = DateTime.Now.Ticks;
            // DateTime.Now ticks are 100 ns long; dividing by TicksPerMillisecond (10,000)
            // truncates to whole milliseconds.
            long resizeTime = 0, processTime = 0, postProcessTime = 0;

            Mat resizedFrame = null;
            Mat mask = null;
            
            try
            {
                int modelWidth = _modelInputWidth;
                int modelHeight = _modelInputHeight;
                
                // The frame is resized to the model size before inference, so no further
                // downsampling is applied inside the model; the fixed ratio also keeps the saved
                // recurrent states' sizes when the frame size changes.
                _downsampleRatio = 1f;
                // A new one-element tensor is allocated on every call even though the value stays
                // 1.
                _downsampleRatioTensor = new DenseTensor<float>(
                    new float[] { _downsampleRatio }, new[] { 1 });
                
                Log($"[RVM] Processing at model's native resolution: {modelWidth}x{modelHeight} (downsample: {_downsampleRatio:F3})", LogLevel.Info);
                
                // Resize frame for model
                long t0 = DateTime.Now.Ticks;
                resizedFrame = new Mat();
                
                // Because the frame is already at the model size here, Process's own resize keeps
                // that size, and its mask comes back at the model size.
                Cv2.Resize(frame, resizedFrame, new Size(modelWidth, modelHeight), 0, 0, InterpolationFlags.Area);
                resizeTime = (DateTime.Now.Ticks - t0) / TimeSpan.TicksPerMillisecond;
                
                // Process at model's native resolution
                long t1 = DateTime.Now.Ticks;
                mask = Process(resizedFrame);
                processTime = (DateTime.Now.Ticks - t1) / TimeSpan.TicksPerMillisecond;
                
                // Always resize mask back to original frame size for proper compositing
                long t2 = DateTime.Now.Ticks;
                if (mask == null || mask.Empty()) {
                    Log($"[RVM GetMask] WARNING: Process returned null or empty mask", LogLevel.Info);
                    mask?.Dispose();
                    mask = new Mat(frame.Size(), MatType.CV_8UC1, Scalar.All(0));
                } else {
                    // Resize to original frame resolution
                    if (mask.Width != frame.Width || mask.Height != frame.Height) {
                        // For example, a 1280x720 frame gets a 640x360 mask from Process, which is
                        // scaled up here; if the resize throws, the model-size mask is kept.
                        Mat resizedMask = new Mat();
                        try {
                            Cv2.Resize(mask, resizedMask, frame.Size(), 0, 0, InterpolationFlags.Area);
                            mask.Dispose();
                            mask = resizedMask;
                        } catch (Exception ex) {
                            Log($"[RVM GetMask] WARNING: Error during resize: {ex.Message}", LogLevel.Error);
                            resizedMask.Dispose();
                            // Keep the original mask on error
                        }
                    }
                    
                    // Final validation
                    if (mask == null || mask.Empty()) {
                        Log($"[RVM GetMask] WARNING: Result invalid after resize", LogLevel.Info);
                        mask?.Dispose();
                        mask = new Mat(frame.Size(), MatType.CV_8UC1, Scalar.All(0));
                    }
                }
                postProcessTime = (DateTime.Now.Ticks - t2) / TimeSpan.TicksPerMillisecond;
                
                // Calculate and log performance metrics
                long endTime = DateTime.Now.Ticks;
                long totalTime = (endTime - startTime) / TimeSpan.TicksPerMillisecond;
                // This is the value the GPU heuristics in DetectGpuUsage and GetGpuInfo compare
                // against 100 ms; it is only updated when this try block completes.
                _lastProcessTime = totalTime;
                
                // For example, 25 ms gives 40.0 FPS; a total under one millisecond truncates to 0
                // and reports 0 rather than dividing by zero.
                double fps = totalTime > 0 ? 1000.0 / totalTime : 0;
                Log($"[RVM] Processing time: {totalTime}ms (FPS: {fps:F1}) - resize: {resizeTime}ms, model: {processTime}ms, post: {postProcessTime}ms", LogLevel.Info);
            }
            catch (Exception ex) {
                Log($"[RVM GetMask] ERROR: {ex.Message}", LogLevel.Error);
                mask?.Dispose();
                // Exceptions from Process, including ObjectDisposedException after Dispose, end up
                // here and yield a black mask of the frame's size.
                mask = new Mat(frame.Size(), MatType.CV_8UC1, Scalar.All(0));
            }
            finally {
                // Only the temporary model-size frame is released; the caller's frame is left
                // untouched.
                resizedFrame?.Dispose();
            }

            // Final safety check
            if (mask == null || mask.Empty()) {
                Log($"[RVM GetMask] CRITICAL: About to return null/empty mask, creating fallback", LogLevel.Info);
                mask?.Dispose();
                mask = new Mat(frame.Size(), MatType.CV_8UC1, Scalar.All(0));
            }
            
            // The caller owns the returned Mat.
            return mask;
        }

        /// <summary>
        /// Sets the processing resolution for the model.
        /// For RVM, we use the model's built-in resolution.
        /// </summary>
        public void SetProcessingResolution(int width, int height)
        {
            // For RVM, we always use the model's internal resolution
            Log($"[RVM] Using model's native processing resolution: {_modelInputWidth}x{_modelInputHeight}");
        }

        /// <summary>
        /// The _disposed flag makes repeated calls do nothing. After disposal, Process throws
        /// ObjectDisposedException and GetMask returns black masks. The session and _lastMask are
        /// disposed, while the state tensors are managed arrays and are simply dropped.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _session?.Dispose();
            _r1 = null; _r2 = null; _r3 = null; _r4 = null;
            _lastMask?.Dispose();
            _lastMask = null;
            Log("[RVM Dispose] Disposed.", LogLevel.Info);
        }

        // Log the ONNX Runtime version
        private void LogOnnxRuntimeVersion()
        {
            try
            {
                // Reports the version number of the managed ONNX Runtime assembly.
                var assembly = typeof(InferenceSession).Assembly;
                var version = assembly.GetName().Version.ToString();
                Log($"[RVM] OnnxRuntime version: {version}", LogLevel.Info);
            }
            catch (Exception ex)
            {
                Log($"[RVM] Failed to get OnnxRuntime version: {ex.Message}", LogLevel.Error);
            }
        }

        // Get detailed GPU info
        public string GetGpuInfo()
        {
            // Returns a string such as "GPU: True, Provider: DirectML", with the bool in its
            // default formatting. The DirectML-DLL route also needs a loaded session and at least
            // one completed GetMask; otherwise the session text is searched, reporting CUDA if
            // "CUDA" appears and DirectML for any other match. Last comes the under-100 ms timing
            // check, with provider Unknown when the DLL is absent.
            bool usingGpu = false;
            string provider = "";
            
            try
            {
                // First try a direct DLL check for DirectML (most reliable in packaged apps)
                bool hasDirectMlDll = System.IO.File.Exists(System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(typeof(InferenceSession).Assembly.Location),
                    "Microsoft.ML.OnnxRuntime.DirectML.dll"));

                // If we loaded the model and DirectML is available, assume we're using GPU
                bool isModelLoaded = _session != null;
                bool recentProcessing = _lastProcessTime > 0;

                if (hasDirectMlDll && isModelLoaded && recentProcessing)
                {
                    usingGpu = true;
                    provider = "DirectML";
                    Log("[RVM GetGpuInfo] GPU detected based on DirectML availability and active processing", LogLevel.Info);
                }
                else
                {
                    // Try session info as fallback
                    var sessionInfo = _session?.ToString() ?? "";
                    
                    if (sessionInfo.Contains("CUDA") || sessionInfo.Contains("DirectML") || 
                        sessionInfo.Contains("GPU") || sessionInfo.Contains("Dml") ||
                        sessionInfo.Contains("cuda"))
                    {
                        usingGpu = true;
                        provider = sessionInfo.Contains("CUDA") ? "CUDA" : "DirectML";
                        Log($"[RVM GetGpuInfo] GPU detected via session info as {provider}", LogLevel.Info);
                    }
                    else if (recentProcessing && _lastProcessTime < 100)
                    {
                        // Fast processing time is a strong indicator of GPU usage
                        usingGpu = true;
                        provider = hasDirectMlDll ? "DirectML" : "Unknown";
                        Log($"[RVM GetGpuInfo] GPU likely being used based on processing speed", LogLevel.Info);
                    }
                    else
                    {
                        Log($"[RVM GetGpuInfo] No GPU usage detected", LogLevel.Info);
                    }
                }
            }
            catch (Exception ex)
            {
                Log($"[RVM GetGpuInfo] Error in GPU detection: {ex.Message}", LogLevel.Error);
            }

            return $"GPU: {usingGpu}, Provider: {provider}";
        }

        // Get or create a working buffer of the appropriate size
        private float[] GetWorkingBuffer(Size size)
        {
            // For example, a 640x360 size needs 691,200 floats; the count matters only the first
            // time a size is seen, and later calls return the cached array.
            int requiredSize = size.Width * size.Height * 3;
            if (!_workingBuffers.TryGetValue(size, out var buffer))
            {
                buffer = new float[requiredSize];
                _workingBuffers[size] = buffer;
            }
            return buffer;
        }

        /// <summary>
        /// Composites by selection rather than blending: foreground pixels are kept where the mask
        /// is non-zero, background pixels where the inverted mask is non-zero, and Add sums both
        /// with saturation. A mask value of 255 inverts to 0 and 0 to 255, so such pixels come from
        /// one image; 200 inverts to 55, so both images contribute to that pixel.
        /// </summary>
        private Mat ApplyMask(Mat foreground, Mat background, Mat mask)
        {
            // If any input is empty, the foreground Mat itself is returned unchanged.
            if (foreground.Empty() || background.Empty() || mask.Empty())
                return foreground;

            // Create cached output buffer if needed or if size is different
            if (_outputMat == null || _outputMat.Size() != foreground.Size())
            {
                // _outputMat is reallocated only when the size changes, so each call returns the
                // same Mat and overwrites the previous result; a caller that needs to keep a
                // result must copy it.
                _outputMat?.Dispose();
                _outputMat = new Mat(foreground.Size(), MatType.CV_8UC3);
            }

            // Apply mask to foreground
            Cv2.BitwiseAnd(foreground, foreground, _foregroundMasked, mask);
            
            // Apply inverted mask to background
            Cv2.BitwiseNot(mask, _invertedMask);
            Cv2.BitwiseAnd(background, background, _backgroundMasked, _invertedMask);
            
            // Combine foreground and background
            Cv2.Add(_foregroundMasked, _backgroundMasked, _outputMat);
            
            return _outputMat;
        }
    }
}
