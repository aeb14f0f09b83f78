/*
 * Produces a per-pixel foreground mask for camera frames with an ONNX Runtime segmentation model
 * that takes a fixed 398x224 RGB input. The constructor picks an execution provider (DirectML,
 * then CUDA when GPU use is requested, otherwise CPU), creates reusable input arrays and runs one
 * gray test inference. GetMask then resizes each BGR frame into pooled Mats, converts it to RGB,
 * packs it as normalized planar floats into a cached buffer, runs the model, and turns channel 1
 * of the output into an 8-bit mask scaled back to the frame size. Reset rebuilds the buffers, and
 * Dispose releases the session, after which GetMask returns a 1x1 placeholder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;
using OpenCvSharp.Extensions;

namespace Dalriria.CamHelper
{
    /// <summary>
    /// PPHumanSegV1Segmentation implementation for human segmentation using PP-HumanSegV1 Lite model
    /// Optimized for 398x224 resolution with optional GPU acceleration
    /// </summary>
    public class PPHumanSegV1Segmentation : IRVMSegmentationService
    {
        /// <summary>
        /// Created once by InitializeSession; null after Dispose, which GetMask treats as a signal
        /// to return a placeholder mask instead of running inference.
        /// </summary>
        private InferenceSession? _session;
        /// <summary>
        /// Holds the GPU request; InitializeSession sets it to false when neither DirectML nor CUDA
        /// could be started.
        /// </summary>
        private bool _useGpu;
        /// <summary>
        /// Set by Dispose so repeated Dispose calls do nothing and GetMask stops running inference.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Fixed model input size; every buffer, loop bound and tensor shape below is derived from
        /// these, giving 3 x 224 x 398 = 267,456 floats per input.
        /// </summary>
        private const int ModelWidth = 398;
        private const int ModelHeight = 224;
        private const int InputChannels = 3;
        /// <summary>
        /// Supplies the two 398x224 scratch Mats used per GetMask call; both are rented and
        /// returned within the same call.
        /// </summary>
        private readonly MatPool _matPool;
        /// <summary>
        /// Float input buffers keyed by image size; the constructor and Reset seed the 398x224
        /// entry so GetMask reuses one array across frames.
        /// </summary>
        private readonly Dictionary<OpenCvSharp.Size, float[]> _workingBuffers;
        
        /// <summary>
        /// Ratio of model size to frame size, recomputed per frame; it is only logged, since the
        /// resize stretches the frame to exactly 398x224.
        /// </summary>
        private float _downsampleRatio;
        // Optimized buffers
        private float[]? _inputData;
        /// <summary>
        /// Tensor built over _inputData, so the values written into that array are what
        /// ValidateModelCompatibility feeds to the model.
        /// </summary>
        private Microsoft.ML.OnnxRuntime.Tensors.Tensor<float>? _inputTensor;
        private string _modelPath;
        /// <summary>
        /// Total milliseconds of the last successful GetMask; GetGpuInfo reads it both as proof
        /// that a frame was processed and as a speed hint.
        /// </summary>
        private long _lastProcessTime;

        /// <summary>
        /// Routes messages to the host's CamHelper.LogMessage callback when one is registered,
        /// otherwise writes them to the console prefixed with the level, e.g. "[Info] message".
        /// </summary>
        private static void Log(string message, LogLevel level = LogLevel.Info)
        {
            if (CamHelper.LogMessage != null)
            {
                CamHelper.LogMessage.Invoke(message, level);
            }
            else
            {
                Console.WriteLine($"[{level}] {message}");
            }
        }

        /// <summary>
        /// Order matters: the session must exist and the tensors must be allocated before the test
        /// inference can run. A failed session or tensor setup throws and aborts construction,
        /// while a failed compatibility test only logs and leaves the instance usable. A null path
        /// throws ArgumentNullException before anything else is allocated.
        /// </summary>
        public PPHumanSegV1Segmentation(string modelPath, bool useGpu = true)
        {
            this._modelPath = modelPath ?? throw new ArgumentNullException(nameof(modelPath));
            this._useGpu = useGpu;
            
            // Initialize optimized components
            this._matPool = new MatPool();
            this._workingBuffers = new Dictionary<OpenCvSharp.Size, float[]>
            {
                [new OpenCvSharp.Size(ModelWidth, ModelHeight)] = new float[InputChannels * ModelHeight * ModelWidth]
            };

            Log($"PPHS Clean: GPU acceleration requested: {useGpu}", LogLevel.Info);
            
            // Initialize ONNX session
            if (!this.InitializeSession())
            {
                throw new InvalidOperationException("Failed to initialize PPHS Clean model.");
            }

            // Initialize reusable tensors
            this.InitializeTensors();
            
            // Test if model is actually compatible
            if (!this.ValidateModelCompatibility())
            {
                Log("PPHS Clean: Model compatibility test failed", LogLevel.Info);
            }
        }

        /// <summary>
        /// Returns true once _session holds a working session. With GPU requested it tries
        /// DirectML, then CUDA, each with sequential execution, and keeps a GPU session in
        /// tempSession for reuse below. If both fail, options revert to parallel CPU execution with
        /// one thread per processor and _useGpu is cleared. If the final creation throws, one more
        /// attempt uses default SessionOptions; false is returned only when that also fails or
        /// something outside these blocks throws.
        /// </summary>
        private bool InitializeSession()
        {
            try
            {
                Log("PPHS Clean: Starting session initialization...", LogLevel.General);
                
                // Create optimized session options with balanced performance
                var sessionOptions = new SessionOptions
                {
                    GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                    EnableCpuMemArena = true,           // Enable memory arena for better performance
                    EnableMemoryPattern = true,         // Enable memory patterns for optimization
                    ExecutionMode = ExecutionMode.ORT_PARALLEL, // Parallel execution
                    InterOpNumThreads = Environment.ProcessorCount,
                    IntraOpNumThreads = Environment.ProcessorCount
                };
                
                Log("PPHS Clean: Base session options created", LogLevel.General);

                // Try to use GPU acceleration if requested with multiple providers
                InferenceSession? tempSession = null;
                if (_useGpu)
                {
                    Log("PPHS Clean: Attempting to use GPU acceleration...", LogLevel.Info);
                    bool gpuInitialized = false;
                    
                    // Try DirectML first (best Windows GPU support)
                    try
                    {
                        var directMLOptions = new SessionOptions
                        {
                            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                            EnableCpuMemArena = true,
                            EnableMemoryPattern = true,
                            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL // DirectML doesn't support parallel execution well
                        };

                        // Device 0 is the first adapter; if the DirectML provider cannot be added
                        // or the session cannot be built with it, the exception drops into the
                        // CUDA fallback.
                        directMLOptions.AppendExecutionProvider_DML(deviceId: 0);
                        Log("PPHS Clean: Attempting DirectML initialization...", LogLevel.Info);
                        
                        tempSession = new InferenceSession(this._modelPath, directMLOptions);
                        // Records the options that worked, though tempSession already holds the
                        // session, so the creation step below does not build a second one.
                        sessionOptions = directMLOptions;
                        Log("PPHS Clean: SUCCESS: DirectML provider initialized.", LogLevel.Info);
                        gpuInitialized = true;
                    }
                    catch (Exception directMLEx)
                    {
                        Log($"PPHS Clean: DirectML initialization failed: {directMLEx.Message}", LogLevel.Error);
                        tempSession?.Dispose();
                        
                        // Fallback to CUDA if DirectML fails
                        try
                        {
                            var cudaOptions = new SessionOptions
                            {
                                GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                                EnableCpuMemArena = true,
                                EnableMemoryPattern = true,
                                ExecutionMode = ExecutionMode.ORT_SEQUENTIAL
                            };

                            cudaOptions.AppendExecutionProvider_CUDA(deviceId: 0);
                            Log("PPHS Clean: Attempting CUDA initialization...", LogLevel.Info);
                            
                            tempSession = new InferenceSession(this._modelPath, cudaOptions);
                            sessionOptions = cudaOptions;
                            Log("PPHS Clean: SUCCESS: CUDA provider initialized.", LogLevel.Info);
                            gpuInitialized = true;
                        }
                        catch (Exception cudaEx)
                        {
                            Log($"PPHS Clean: CUDA initialization failed: {cudaEx.Message}", LogLevel.Error);
                            tempSession?.Dispose();
                        }
                    }
                    
                    // If both GPU providers failed, use CPU fallback
                    if (!gpuInitialized)
                    {
                        Log("PPHS Clean: WARNING: GPU acceleration failed. Using CPU fallback.", LogLevel.Error);
                        Log("PPHS Clean: For DirectML: Check Windows 10/11 and graphics drivers", LogLevel.Info);
                        Log("PPHS Clean: For CUDA: Check NVIDIA drivers and CUDA runtime", LogLevel.Info);
                        
                        // Reset to basic session options
                        sessionOptions = new SessionOptions
                        {
                            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                            EnableCpuMemArena = true,
                            EnableMemoryPattern = true,
                            ExecutionMode = ExecutionMode.ORT_PARALLEL,
                            InterOpNumThreads = Environment.ProcessorCount,
                            IntraOpNumThreads = Environment.ProcessorCount
                        };
                        _useGpu = false;
                    }
                }

                try
                {
                    Log("PPHS Clean: Creating inference session...", LogLevel.Info);
                    // Reuses the GPU session when one was built, otherwise creates a CPU session
                    // from sessionOptions.
                    this._session = tempSession ?? new InferenceSession(this._modelPath, sessionOptions);
                    tempSession = null; // Transferred ownership to _session
                    Log($"PPHS Clean model loaded: {this._modelPath}", LogLevel.Info);
                    
                    // Log model dimensions for debugging (with safe access)
                    this.LogModelInfo();
                    
                    return true;
                }
                catch (Exception sessionEx)
                {
                    Log($"PPHS Clean: CRITICAL: Session creation failed: {sessionEx.Message}", LogLevel.Error);
                    
                    // Try to create session with minimal options as fallback
                    try
                    {
                        Log("PPHS Clean: Attempting fallback with minimal options...", LogLevel.Info);
                        var fallbackOptions = new SessionOptions();
                        // Default options drop the explicit thread counts and parallel mode as a
                        // last attempt before reporting failure.
                        this._session = new InferenceSession(this._modelPath, fallbackOptions);
                        Log("PPHS Clean: Fallback initialization successful", LogLevel.Info);
                        this.LogModelInfo();
                        return true;
                    }
                    catch (Exception fallbackEx)
                    {
                        Log($"PPHS Clean: FATAL: Fallback initialization failed: {fallbackEx.Message}", LogLevel.Error);
                        return false;
                    }
                }
                finally
                {
                    // On the normal path tempSession was set to null above, so this only disposes
                    // a GPU session that never reached _session.
                    tempSession?.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Appends the inner exception's message when there is one, producing text such as
                // "outer --- inner".
                var msg = ex.InnerException != null ? $"{ex.Message} --- {ex.InnerException.Message}" : ex.Message;
                Log($"Failed to initialize PPHS Clean model: {msg}", LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Writes each input and output name with its dimensions joined by "x" (for example
        /// 1x3x224x398) and its element type; any error here is logged and never fails
        /// initialization.
        /// </summary>
        private void LogModelInfo()
        {
            try
            {
                if (this._session != null)
                {
                    // Log input metadata safely
                    var inputMetadata = this._session.InputMetadata;
                    var outputMetadata = this._session.OutputMetadata;
                    
                    Log($"PPHS Clean Model Info:", LogLevel.Info);
                    foreach (var input in inputMetadata)
                    {
                        Log($"  Input '{input.Key}': {string.Join("x", input.Value.Dimensions)} {input.Value.ElementType}", LogLevel.Info);
                    }
                    
                    foreach (var output in outputMetadata)
                    {
                        Log($"  Output '{output.Key}': {string.Join("x", output.Value.Dimensions)} {output.Value.ElementType}", LogLevel.Info);
                    }
                }
            }
            catch (Exception ex)
            {
                Log($"PPHS Clean: Error logging model info: {ex.Message}", LogLevel.Error);
            }
        }

        /// <summary>
        /// Allocates _inputData and wraps it in a [1, 3, 224, 398] tensor; Reset calls this again
        /// to replace both. Failure is rethrown as InvalidOperationException, which aborts the
        /// constructor.
        /// </summary>
        private void InitializeTensors()
        {
            try
            {
                // Initialize reusable input tensor for PPHumanSegV1 model
                // Input shape: [1, 3, 224, 398] (NCHW format)
                this._inputData = new float[InputChannels * ModelHeight * ModelWidth];
                var dimensions = new[] { 1, InputChannels, ModelHeight, ModelWidth };
                this._inputTensor = new DenseTensor<float>(this._inputData, dimensions);

                Log($"PPHS Clean tensors initialized for {ModelWidth}x{ModelHeight}", LogLevel.Info);
            }
            catch (Exception ex)
            {
                Log("Failed to initialize PPHS Clean tensors", LogLevel.Info);
                throw new InvalidOperationException("Failed to initialize PPHS Clean tensors: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Fills the whole input with 0.5 and runs one inference against the input name "x";
        /// passing means only that the run succeeded and its first output could be read as a float
        /// tensor. Any exception, such as a mismatched input name or shape, is caught and reported
        /// as false.
        /// </summary>
        private bool ValidateModelCompatibility()
        {
            try
            {
                Log("PPHS Clean: Testing model compatibility...", LogLevel.Info);
                
                // Fill input with a simple test pattern (middle gray)
                for (int i = 0; i < this._inputData!.Length; i++)
                {
                    this._inputData[i] = 0.5f;
                }
                
                // Run test inference
                var inputs = new List<NamedOnnxValue>
                {
                    NamedOnnxValue.CreateFromTensor("x", this._inputTensor)
                };

                // Disposing the results frees the output buffers as soon as the check is done.
                using var results = this._session!.Run(inputs);
                var output = results.FirstOrDefault()?.AsTensor<float>();
                
                if (output != null)
                {
                    Log($"PPHS Clean: Model compatibility test PASSED", LogLevel.Info);
                    return true;
                }
                else
                {
                    Log($"PPHS Clean: Model compatibility test FAILED", LogLevel.Error);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log($"PPHS Clean: Model compatibility test error: {ex.Message}", LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Returns a new CV_8UC1 Mat owned by the caller, sized to the frame on every path except
        /// the early exit, which gives a 1x1 black Mat when the instance is disposed, has no
        /// session, or the frame is empty. Values are foreground probability times 255. Errors are
        /// logged and answered with an all-zero frame-sized mask rather than thrown.
        /// </summary>
        public Mat GetMask(Mat frame)
        {
            if (this._disposed || this._session == null || frame.Empty())
            {
                Log("[PPHS] WARNING: Input frame is null or empty", LogLevel.Info);
                return new Mat(new OpenCvSharp.Size(1, 1), MatType.CV_8UC1, OpenCvSharp.Scalar.Black);
            }

            // Timings use DateTime ticks (10,000 per millisecond) with integer division, so a step
            // shorter than 1 ms reports 0.
            long startTime = DateTime.Now.Ticks;
            long resizeTime = 0, modelTime = 0, postProcessTime = 0;

            Mat? resized = null, rgbFrame = null, mask = null;
            try
            {
                // Calculate downsample ratio
                this._downsampleRatio = Math.Min(ModelWidth / (float)frame.Width, ModelHeight / (float)frame.Height);

                // For a 1920x1080 frame the ratio is min(398/1920, 224/1080) = min(0.2073,
                // 0.2074), logged as 0.207.
                Log($"[PPHS] Processing at model's native resolution: {ModelWidth}x{ModelHeight} (downsample: {this._downsampleRatio:F3})", LogLevel.Info);

                // OPTIMIZED: Use memory pool and reduce allocations
                long resizeStart = DateTime.Now.Ticks;
                // Both scratch Mats take the frame's own type, and the packing step reads them as
                // three 8-bit channels per pixel. They go back to the pool in the finally block on
                // every path.
                resized = this._matPool.Rent(new OpenCvSharp.Size(ModelWidth, ModelHeight), frame.Type());
                rgbFrame = this._matPool.Rent(new OpenCvSharp.Size(ModelWidth, ModelHeight), frame.Type());
                
                // Stretches to exactly 398x224 without keeping the aspect ratio; Area
                // interpolation averages source pixels when shrinking.
                Cv2.Resize(frame, resized, new OpenCvSharp.Size(ModelWidth, ModelHeight), interpolation: InterpolationFlags.Area);
                resizeTime = (DateTime.Now.Ticks - resizeStart) / TimeSpan.TicksPerMillisecond;

                // Convert BGR to RGB into a pooled buffer
                long convertStart = DateTime.Now.Ticks;
                // The model is fed R, G, B planes, so the BGR camera order is swapped before
                // packing.
                Cv2.CvtColor(resized, rgbFrame, ColorConversionCodes.BGR2RGB);

                // Get reusable working buffer
                var workingBuffer = this.GetWorkingBuffer(new OpenCvSharp.Size(ModelWidth, ModelHeight));
                
                // Fill input tensor
                this.FillInputTensorOptimized(rgbFrame, workingBuffer);

                // Run inference on PPHumanSegV1 model
                var inputs = new List<NamedOnnxValue>
                {
                    NamedOnnxValue.CreateFromTensor("x", new DenseTensor<float>(workingBuffer, new[] { 1, InputChannels, ModelHeight, ModelWidth }))
                };

                // The input tensor wraps workingBuffer rather than _inputTensor, so the frame just
                // packed is what the model sees. ConvertOutputToMaskSimple copies the
                // probabilities into a new Mat, so the mask survives disposal of the results when
                // this block ends.
                using (var results = this._session.Run(inputs))
                {
                    // Only the first output is read; a missing output leaves mask null, which the
                    // check below replaces with zeros.
                    var output = results.FirstOrDefault()?.AsTensor<float>();
                    if (output != null)
                    {
                        // Extract foreground probability from PPHumanSegV1 output (processes at model's native resolution)
                        mask = this.ConvertOutputToMaskSimple(output, frame.Size());
                    }
                }
                // This span starts before the color conversion, so the reported model time also
                // includes packing and mask conversion.
                modelTime = (DateTime.Now.Ticks - convertStart) / TimeSpan.TicksPerMillisecond;

                // OPTIMIZED: Post-processing
                long postStart = DateTime.Now.Ticks;
                
                // Ensure we have a valid mask with the correct size
                if (mask == null || mask.Empty())
                {
                    Log($"[PPHS] WARNING: Process returned null or empty mask", LogLevel.Info);
                    mask?.Dispose();
                    mask = new Mat(frame.Size(), MatType.CV_8UC1, OpenCvSharp.Scalar.All(0));
                }
                else
                {
                    // Ensure mask size matches original frame
                    if (mask.Width != frame.Width || mask.Height != frame.Height)
                    {
                        // ConvertOutputToMaskSimple already resizes to the frame size, so this
                        // branch runs only when a mask arrives at another size; if the resize
                        // throws, the old mask is kept and resizedMask released.
                        Mat resizedMask = new Mat();
                        try {
                            Cv2.Resize(mask, resizedMask, frame.Size(), interpolation: InterpolationFlags.Area);
                            mask.Dispose();
                            mask = resizedMask;
                        } catch (Exception ex) {
                            Log($"[PPHS] WARNING: Error during resize: {ex.Message}", LogLevel.Error);
                            resizedMask.Dispose();
                        }
                    }
                    
                    // Double-check that the mask is still valid after operations
                    if (mask == null || mask.Empty())
                    {
                        Log($"[PPHS] WARNING: Result invalid after resize", LogLevel.Info);
                        mask?.Dispose();
                        mask = new Mat(frame.Size(), MatType.CV_8UC1, OpenCvSharp.Scalar.All(0));
                    }
                }
                
                postProcessTime = (DateTime.Now.Ticks - postStart) / TimeSpan.TicksPerMillisecond;

                long totalTime = (DateTime.Now.Ticks - startTime) / TimeSpan.TicksPerMillisecond;
                // Stored for GetGpuInfo's speed rule.
                this._lastProcessTime = totalTime;
                // For a total of 25 ms this gives 40.0 FPS; a total of 0 ms is guarded against
                // division by zero and reports 0.
                var fps = totalTime > 0 ? 1000.0 / totalTime : 0;

                Log($"[PPHS] Processing time: {totalTime}ms (FPS: {fps:F1}) - resize: {resizeTime}ms, model: {modelTime}ms, post: {postProcessTime}ms", LogLevel.Info);
                
                return mask;
            }
            catch (Exception ex)
            {
                Log($"[PPHS] ERROR: {ex.Message}", LogLevel.Error);
                // Disposes any partly built mask before replacing it with zeros so it is not
                // leaked.
                mask?.Dispose();
                return new Mat(frame.Size(), MatType.CV_8UC1, OpenCvSharp.Scalar.All(0));
            }
            finally
            {
                // Return mats to pool
                if (resized != null)
                {
                    // Returned even on failure, so the pool can hand the same Mats to the next
                    // frame.
                    this._matPool.Return(resized);
                }
                if (rgbFrame != null)
                {
                    this._matPool.Return(rgbFrame);
                }
            }
        }

        /// <summary>
        /// Looks up a float array of 3 x height x width for the given size, creating and caching
        /// one on a miss. For 398x224 the constructor and Reset pre-create it, so the same array is
        /// overwritten each frame and its contents change when the next GetMask starts.
        /// </summary>
        private float[] GetWorkingBuffer(OpenCvSharp.Size size)
        {
            if (!this._workingBuffers.TryGetValue(size, out float[]? buffer))
            {
                // Fallback: create new buffer if not found (shouldn't happen with optimized flow)
                buffer = new float[InputChannels * size.Height * size.Width];
                this._workingBuffers[size] = buffer;
            }
            
            return buffer;
        }

        /// <summary>
        /// Packs an 8-bit RGB Mat into inputBuffer as planar NCHW floats scaled to 0..1: the R
        /// plane first, then G, then B, each 224 x 398 = 89,152 values. Example: pixel (y=10, x=5)
        /// has index 10*398+5 = 3985, so R goes to 3985, G to 93,137 and B to 182,289. The pointer
        /// path is taken only when the Mat is continuous and vector hardware acceleration is
        /// reported; otherwise a row-parallel At&lt;Vec3b&gt; loop writes the same layout.
        /// </summary>
        private unsafe void FillInputTensorOptimized(Mat rgbFrame, float[] inputBuffer)
        {
            // Use OpenCV's highly optimized data access instead of SIMD for reliability
            if (Vector.IsHardwareAccelerated && rgbFrame.IsContinuous())
            {
                // Direct pointer access for continuous memory
                fixed (float* floatPtr = inputBuffer)
                {
                    byte* matPtr = (byte*)rgbFrame.DataPointer;
                    // Rows are addressed through Step so any row padding is skipped, and x*3 steps
                    // over three bytes per pixel.
                    int step = (int)rgbFrame.Step();
                    
                    for (int y = 0; y < ModelHeight; y++)
                    {
                        for (int x = 0; x < ModelWidth; x++)
                        {
                            int bufferIndex = y * ModelWidth + x;
                            byte* pixelPtr = matPtr + (y * step) + (x * 3);
                            
                            // Direct pointer access (RGB format)
                            floatPtr[bufferIndex] = pixelPtr[0] / 255.0f;                     // R
                            floatPtr[ModelHeight * ModelWidth + bufferIndex] = pixelPtr[1] / 255.0f; // G  
                            floatPtr[2 * ModelHeight * ModelWidth + bufferIndex] = pixelPtr[2] / 255.0f; // B
                        }
                    }
                }
            }
            else
            {
                // Fallback: Parallel processing with OpenCV's safe At<> method
                Parallel.For(0, ModelHeight, y =>
                {
                    // Each row writes only its own indices in all three planes, so parallel rows
                    // never touch the same element.
                    for (int x = 0; x < ModelWidth; x++)
                    {
                        int bufferIndex = y * ModelWidth + x;
                        var pixel = rgbFrame.At<OpenCvSharp.Vec3b>(y, x);
                        
                        // Input is in RGB format, PPHumanSegV1 expects RGB
                        inputBuffer[bufferIndex] = pixel.Item0 / 255.0f;                     // R
                        inputBuffer[ModelHeight * ModelWidth + bufferIndex] = pixel.Item1 / 255.0f; // G
                        inputBuffer[2 * ModelHeight * ModelWidth + bufferIndex] = pixel.Item2 / 255.0f; // B
                    }
                });
            }
        }

        /// <summary>
        /// Writes the same planar 0..1 layout as FillInputTensorOptimized, but into _inputData, and
        /// does nothing when that array or its tensor is null.
        /// </summary>
        private void FillInputTensorSimple(Mat rgbFrame)
        {
            if (this._inputData == null || this._inputTensor == null)
                return;

            // Simple tensor fill for PPHumanSegV1 model
            // Input shape: [1, 3, 224, 398] (NCHW format)
            Parallel.For(0, ModelHeight, y =>
            {
                for (int x = 0; x < ModelWidth; x++)
                {
                    int spatialIndex = y * ModelWidth + x;
                    
                    // Get RGB pixel values from the resized frame
                    var pixel = rgbFrame.At<OpenCvSharp.Vec3b>(y, x);
                    
                    // PPHumanSegV1 input format: RGB channels
                    this._inputData[spatialIndex] = pixel.Item0 / 255.0f; // R channel
                    this._inputData[ModelHeight * ModelWidth + spatialIndex] = pixel.Item1 / 255.0f; // G channel  
                    this._inputData[2 * ModelHeight * ModelWidth + spatialIndex] = pixel.Item2 / 255.0f; // B channel
                }
            });
        }

        /// <summary>
        /// Turns a [1, 2, H, W] output into an 8-bit mask resized to originalSize. Channel 1 of
        /// batch 0 is read per pixel, multiplied by 255 and clamped, so 0.73 gives 186, 1.2 gives
        /// 255 and -0.1 gives 0. Any other rank or channel count, or an exception, yields an empty
        /// Mat, which GetMask replaces with zeros.
        /// </summary>
        private unsafe Mat ConvertOutputToMaskSimple(Microsoft.ML.OnnxRuntime.Tensors.Tensor<float> output, OpenCvSharp.Size originalSize)
        {
            try
            {
                // PPHumanSegV1 output is typically [batch, 2, height, width] where channel 1 = foreground probability
                // Output processes at model's native resolution (398x224)

                var dimensions = output.Dimensions.ToArray();

                // PPHumanSegV1 output: [levels, channels, height, width]
                if (dimensions.Length == 4 && dimensions[1] == 2)
                {
                    // Height and width come from the output itself rather than the model
                    // constants, so an output at another spatial size is still converted.
                    int outputHeight = dimensions[2];
                    int outputWidth = dimensions[3];
                    
                    // Create proper foreground mask operating at optimal size
                    byte[] maskData = new byte[outputHeight * outputWidth];
                    
                    // PPHumanSegV1 produces [background_prob, foreground_prob] 
                    // We want foreground probability (channel 1)
                    Parallel.For(0, outputHeight, y =>
                    {
                        for (int x = 0; x < outputWidth; x++)
                        {
                            int maskIdx = y * outputWidth + x;
                            
                            // Use the foreground probability from channel 1
                            float foregroundProb = output[new[] { 0, 1, y, x }];
                            
                            // Convert probability to 0-255 range
                            maskData[maskIdx] = (byte)Math.Max(0, Math.Min(255, foregroundProb * 255));
                        }
                    });
                    
                    // Create mask from processed data at optimal resolution
                    // Create mask regardless of size - optimal processing resolution is perfectly valid
                    var initialMask = new Mat(outputHeight, outputWidth, MatType.CV_8UC1);
                    {
                        // Direct memory access for optimal performance
                        byte* maskPtr = initialMask.DataPointer;
                        // Rows are written through Step because a Mat row can be wider than its
                        // pixel count.
                        int step = (int)initialMask.Step();
                        Parallel.For(0, outputHeight, y =>
                        {
                            for (int x = 0; x < outputWidth; x++)
                            {
                                int maskIdx = y * outputWidth + x;
                                maskPtr[(y * step) + x] = maskData[maskIdx];
                            }
                        });
                    }
                    
                    // Resize to original frame size
                    using (initialMask)
                    {
                        // Linear interpolation gives smooth 0..255 edges; Resize returns a new
                        // Mat, so the using block can dispose initialMask.
                        return initialMask.Resize(originalSize, interpolation: InterpolationFlags.Linear);
                    }
                }
                else
                {
                    Log($"PPHS Clean: Unexpected output shape: [{string.Join(", ", dimensions)}]", LogLevel.General);
                    return new Mat(); // Return empty mask
                }
            }
            catch (Exception ex)
            {
                Log($"PPHS Clean ConvertOutputToMask error: {ex.Message}", LogLevel.Error);
                return new Mat(); // Return empty mask
            }
        }

        /// <summary>
        /// Both arguments are ignored; input stays at 398x224 and only a log line is written.
        /// </summary>
        public void SetProcessingResolution(int width, int height)
        {
            // PPHumanSegV1 model has fixed input resolution of 398x224, ignore external resolution requests
            Log($"[PPHS] Using model's native processing resolution: {ModelWidth}x{ModelHeight}", LogLevel.Info);
        }

        /// <summary>
        /// Replaces _inputData, _inputTensor and the 398x224 working buffer with fresh zeroed
        /// arrays and sets _downsampleRatio to 1; the session itself is kept, so after Dispose this
        /// rebuilds buffers but GetMask still returns the placeholder.
        /// </summary>
        public void Reset()
        {
            Log($"[PPHS] Reset called", LogLevel.Info);
            
            // Clear all cached data to ensure proper reset
            this._inputData = null;
            this._inputTensor = null;
            
            // Reinitialize tensors completely
            this.InitializeTensors();
            
            // Clear working buffers cache
            this._workingBuffers.Clear();
            this._workingBuffers[new OpenCvSharp.Size(ModelWidth, ModelHeight)] = new float[InputChannels * ModelHeight * ModelWidth];
            
            // Reset downsample ratio cache
            this._downsampleRatio = Math.Min(ModelWidth / (float)ModelWidth, ModelHeight / (float)ModelHeight); // Should be 1.0
            
            Log($"[PPHS] Reset completed - tensors and buffers reinitialized", LogLevel.Info);
        }

        /// <summary>
        /// Infers GPU use without querying the session's providers, in this order: the DirectML
        /// library next to the ONNX Runtime assembly plus a live session plus at least one
        /// processed frame; otherwise provider names found in the session's ToString text;
        /// otherwise a last frame under 100 ms. Returns text such as "GPU: True, Provider:
        /// DirectML", or "GPU: False, Provider: " when nothing matches or an error occurs.
        /// </summary>
        public string GetGpuInfo()
        {
            var isGpu = false;
            var provider = "";

            try
            {
                // Check for DirectML first (Windows GPU support)
                var dirMLAvailable = File.Exists(Path.Combine(Path.GetDirectoryName(typeof(InferenceSession).Assembly.Location), "Microsoft.ML.OnnxRuntime.DirectML.dll"));
                var sessionActive = this._session != null;
                var hasProcessed = this._lastProcessTime > 0;
                
                // If DirectML is available and session is active, assume GPU might be used
                if (dirMLAvailable && sessionActive && hasProcessed)
                {
                    isGpu = true;
                    provider = "DirectML";
                    Log("[RVM GetGpuInfo] GPU detected based on DirectML availability and active processing", LogLevel.Info);
                }
                else
                {
                    // Alternative: Check session info
                    var sessionInfo = this._session?.ToString() ?? "";
                    if (sessionInfo.Contains("CUDA") || sessionInfo.Contains("DirectML") || 
                        sessionInfo.Contains("GPU") || sessionInfo.Contains("Dml") ||
                        sessionInfo.Contains("cuda"))
                    {
                        isGpu = true;
                        // Reports CUDA only when uppercase "CUDA" appears; every other match is
                        // reported as DirectML.
                        provider = sessionInfo.Contains("CUDA") ? "CUDA" : "DirectML";
                        Log($"[RVM GetGpuInfo] GPU detected via session info as {provider}", LogLevel.Info);
                    }
                    else if (hasProcessed && this._lastProcessTime < 100)
                    {
                        // If processing is fast (< 100ms), might be using GPU
                        isGpu = true;
                        // Under the speed rule the provider is named only when the DirectML
                        // library is present, otherwise "Unknown".
                        provider = dirMLAvailable ? "DirectML" : "Unknown";
                        Log("[RVM GetGpuInfo] GPU likely being used based on processing speed", LogLevel.Info);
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

            return $"GPU: {isGpu}, Provider: {provider}";
        }

        /// <summary>
        /// The first call frees the session, drops the tensors and clears the pool and buffers;
        /// later calls do nothing, and GetMask then returns its 1x1 placeholder.
        /// </summary>
        public void Dispose()
        {
            if (!this._disposed)
            {
                this._session?.Dispose();
                this._session = null;
                this._inputTensor = null;
                this._inputData = null;
                
                // Clean up optimized resources
                this._matPool?.Clear();
                this._workingBuffers?.Clear();
                
                this._disposed = true;
                Log("PPHS Clean disposed", LogLevel.Info);
            }
        }
    }
}
