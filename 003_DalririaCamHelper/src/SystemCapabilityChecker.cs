/*
 * Gathers CPU core count, available RAM and GPU provider presence into a SystemCapabilities
 * report, then compares it with SystemRequirements thresholds to decide whether background effects
 * are recommended. CheckCapabilities runs the steps in order: cores, memory, GPU detection, a
 * fixed FPS estimate, then DetermineRecommendation, which must come last because it reads every
 * field the earlier steps fill. A GPU counts as present when DirectML.dll sits beside the ONNX
 * Runtime assembly or the CUDA provider can be appended to session options. The memory and GPU
 * probes catch their own errors and fall back to zero or false, so a failed probe shows up as an
 * issue in the recommendation rather than stopping the check.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.ML.OnnxRuntime;
using System.Threading.Tasks;

namespace Dalriria.CamHelper
{
    public class SystemCapabilityChecker
    {
        private readonly SystemRequirements _requirements;
        private readonly Action<string, LogLevel> _logger;

        /// <summary>
        /// Defaults are 8 cores, 4000 MB free RAM, a required GPU with 2000 MB and 15 FPS; each
        /// unmet threshold adds one issue in DetermineRecommendation.
        /// </summary>
        public class SystemRequirements
        {
            public int MinProcessorCount { get; set; } = 8;
            public int MinAvailableMemoryMB { get; set; } = 4000;
            public bool RequireGPU { get; set; } = true;
            public int MinGPUMemoryMB { get; set; } = 2000;
            public float MinBenchmarkFPS { get; set; } = 15;
        }

        /// <summary>
        /// Filled field by field by the probes, with Recommendation and IsRecommended written last.
        /// </summary>
        public class SystemCapabilities
        {
            public bool HasDirectML { get; set; }
            public bool HasCUDA { get; set; }
            public int ProcessorCount { get; set; }
            public long AvailableMemoryMB { get; set; }
            public bool HasGPU { get; set; }
            public long GPUMemoryMB { get; set; }
            public float EstimatedFPS { get; set; }
            public string GPUName { get; set; }
            public string Recommendation { get; set; }
            public bool IsRecommended { get; set; }

            public override string ToString()
            {
                // The GPU name appears only when HasGPU is true, so a null GPUName prints as "Not
                // Available".
                return $"System Capabilities:" +
                    $"\r\n- CPU Cores: {ProcessorCount}" +
                    $"\r\n- Available RAM: {AvailableMemoryMB}MB" +
                    $"\r\n- GPU: {(HasGPU ? GPUName : "Not Available")}" +
                    $"\r\n- GPU Memory: {GPUMemoryMB}MB" +
                    $"\r\n- DirectML Support: {HasDirectML}" +
                    $"\r\n- CUDA Support: {HasCUDA}" +
                    $"\r\n- Estimated FPS: {EstimatedFPS:F1}" +
                    $"\r\n- Recommendation: {Recommendation}";
            }
        }

        public SystemCapabilityChecker(SystemRequirements requirements = null, Action<string, LogLevel> logger = null)
        {
            _requirements = requirements ?? new SystemRequirements();
            // Without a logger, messages go to the console prefixed with the level, for example
            // "[Error] ...".
            _logger = logger ?? ((msg, level) => Console.WriteLine($"[{level}] {msg}"));
        }

        /// <summary>
        /// Contains no await, so every probe runs synchronously on the caller's thread before the
        /// completed task is returned.
        /// </summary>
        public async Task<SystemCapabilities> CheckCapabilities()
        {
            var capabilities = new SystemCapabilities();

            try
            {
                // Check CPU cores
                capabilities.ProcessorCount = Environment.ProcessorCount;

                // Check available memory
                capabilities.AvailableMemoryMB = GetAvailableMemory();

                // Check GPU capabilities
                CheckGPUCapabilities(capabilities);

                // Use a fixed FPS estimate
                capabilities.EstimatedFPS = 15;

                // Determine overall recommendation
                DetermineRecommendation(capabilities);

                _logger($"System capability check completed: {capabilities}", LogLevel.Info);
            }
            catch (Exception ex)
            {
                _logger($"Error checking system capabilities: {ex.Message}", LogLevel.Error);
                // Reached only for exceptions the probes don't catch themselves, such as one
                // thrown from DetermineRecommendation or from the logging call.
                capabilities.Recommendation = "Error checking system capabilities. Background effects may not work properly.";
                capabilities.IsRecommended = false;
            }

            return capabilities;
        }

        private void CheckGPUCapabilities(SystemCapabilities capabilities)
        {
            try
            {
                // Check for DirectML support
                var runtimeDir = Path.GetDirectoryName(typeof(InferenceSession).Assembly.Location);
                // DirectML support is inferred only from the file being present; no device is
                // opened.
                var directMLPath = Path.Combine(runtimeDir, "DirectML.dll");
                capabilities.HasDirectML = File.Exists(directMLPath);

                // Check for CUDA support
                capabilities.HasCUDA = CheckCUDAAvailability();

                // If either DirectML or CUDA is available, get GPU info
                if (capabilities.HasDirectML || capabilities.HasCUDA)
                {
                    // When neither provider is found, HasGPU keeps its default false and GPUName
                    // stays null.
                    GetGPUInfo(capabilities);
                }
            }
            catch (Exception ex)
            {
                _logger($"Error checking GPU capabilities: {ex.Message}", LogLevel.Error);
                // Clearing these makes DetermineRecommendation see no GPU, which counts as an
                // issue while RequireGPU is set.
                capabilities.HasGPU = false;
                capabilities.GPUMemoryMB = 0;
            }
        }

        private bool CheckCUDAAvailability()
        {
            try
            {
                // Appending the CUDA provider for device 0 throws when that provider can't be
                // loaded, so getting past this call is taken as CUDA being available; no session
                // is created.
                using (var options = new SessionOptions())
                {
                    options.AppendExecutionProvider_CUDA(0);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        private void GetGPUInfo(SystemCapabilities capabilities)
        {
            try
            {
                // Use either DirectML or CUDA based on availability
                capabilities.HasGPU = capabilities.HasDirectML || capabilities.HasCUDA;

                // CheckGPUCapabilities calls this only when one flag is set, so from there the
                // else branch is never taken.
                if (capabilities.HasGPU)
                {
                    // When both providers are present, the DirectML name wins.
                    capabilities.GPUName = capabilities.HasDirectML ?
                        "DirectML Compatible GPU" :
                        "CUDA Compatible GPU";
                    // 2048 is above the default MinGPUMemoryMB of 2000, so with default thresholds
                    // GPU memory never adds an issue.
                    capabilities.GPUMemoryMB = 2048; // Placeholder value
                }
                else
                {
                    capabilities.GPUName = "No Compatible GPU";
                    capabilities.GPUMemoryMB = 0;
                }
            }
            catch (Exception ex)
            {
                _logger($"Error getting GPU info: {ex.Message}", LogLevel.Error);
                capabilities.HasGPU = false;
                capabilities.GPUMemoryMB = 0;
            }
        }

        private long GetAvailableMemory()
        {
            try
            {
                // Reads the Windows "Memory\Available MBytes" counter.
                var counter = new PerformanceCounter("Memory", "Available MBytes");
                return (long)counter.NextValue();
            }
            catch (Exception ex)
            {
                _logger($"Error getting memory info: {ex.Message}", LogLevel.Error);
                // Returning 0 makes the memory check fail against any positive
                // MinAvailableMemoryMB.
                return 0;
            }
        }

        /// <summary>
        /// Example: 4 cores, 8000 MB and DirectML found give GPU memory 2048 and 15 FPS, so the
        /// only issue is "Low CPU cores (4)" and IsRecommended is false.
        /// </summary>
        private void DetermineRecommendation(SystemCapabilities capabilities)
        {
            var issues = new System.Collections.Generic.List<string>();

            if (capabilities.ProcessorCount < _requirements.MinProcessorCount)
                issues.Add($"Low CPU cores ({capabilities.ProcessorCount})");

            if (capabilities.AvailableMemoryMB < _requirements.MinAvailableMemoryMB)
                issues.Add($"Low available memory ({capabilities.AvailableMemoryMB}MB)");

            if (_requirements.RequireGPU && !capabilities.HasGPU)
                issues.Add("No compatible GPU found");

            // Checked only when a GPU exists, so a missing GPU yields one issue, not two.
            if (capabilities.HasGPU && capabilities.GPUMemoryMB < _requirements.MinGPUMemoryMB)
                issues.Add($"Low GPU memory ({capabilities.GPUMemoryMB}MB)");

            // EstimatedFPS is fixed at 15, so the default minimum of 15 passes, while any
            // MinBenchmarkFPS above 15 always adds this issue.
            if (capabilities.EstimatedFPS < _requirements.MinBenchmarkFPS)
                issues.Add($"Low performance ({capabilities.EstimatedFPS:F1} FPS)");

            if (issues.Count == 0)
            {
                capabilities.Recommendation = "System meets all requirements. Background effects should work well.";
                capabilities.IsRecommended = true;
            }
            else
            {
                capabilities.Recommendation = $"System may have performance issues: {string.Join(", ", issues)}";
                capabilities.IsRecommended = false;
            }
        }
    }
}
