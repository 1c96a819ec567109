/*
 * Decides whether the program runs on physical hardware, a virtual machine or a cloud instance,
 * and returns a ComplianceResult with diagnostic key/value data. IsCompliantAsync lets only one
 * run happen at a time through a one-slot semaphore, and can cache the first result.
 * RunComplianceChecksAsync first gathers baseboard, chassis, Hyper-V and WSL facts. It then runs
 * the CPUID, WMI system, WMI BIOS, guest-process and cloud metadata probes in a fixed order and
 * stops at the first positive one. Most probes write into the shared _diagnosticData dictionary,
 * which is replaced at the start of each run and attached to the returned result. The probes catch
 * their own errors and report "not detected", so a probe that fails counts as passed; IsCompliant
 * is null only when an exception escapes the run itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Runtime.Intrinsics.X86;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Serilog;
using Dalrotix.Core.Compliance;

namespace Dalrotix.Desktop.Core.Services
{
    /// <summary>
    /// Windows implementation of system compliance checking. Detects virtual machines and cloud providers.
    /// </summary>
    public class WindowsComplianceService : ISystemComplianceService, IDisposable
    {
        private readonly ILogger _logger;
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// Initial and maximum count of 1, so at most one caller at a time can be inside the locked
        /// part of IsCompliantAsync.
        /// </summary>
        private readonly SemaphoreSlim _cacheSemaphore = new(1, 1);
        /// <summary>
        /// Assigned only by runs made with useCache true and never cleared, so later cached calls
        /// return this same object for the instance's lifetime.
        /// </summary>
        private ComplianceResult? _cachedResult;
        private bool _disposed = false;
        /// <summary>
        /// Per-run diagnostics. A new dictionary is assigned at the start of each run, so a result
        /// from an earlier run keeps its own dictionary. The returned result references this object
        /// directly, so it fills up as the run goes.
        /// </summary>
        private Dictionary<string, string> _diagnosticData = new();

        // Known VM patterns for WMI detection
        private static readonly Dictionary<string, string> VmManufacturerPatterns = new(StringComparer.OrdinalIgnoreCase)
        {
            { "vmware", "VMware" },
            { "innotek", "VirtualBox" },
            { "virtualbox", "VirtualBox" },
            { "qemu", "QEMU/KVM" },
            { "parallels", "Parallels" },
            { "xen", "Xen" },
            { "red hat", "QEMU/KVM" }
        };

        /// <summary>
        /// Compared with Win32_ComputerSystem.Model by case-insensitive substring, so a model such
        /// as "KVM" maps to "QEMU/KVM".
        /// </summary>
        private static readonly Dictionary<string, string> VmModelPatterns = new(StringComparer.OrdinalIgnoreCase)
        {
            { "vmware", "VMware" },
            { "virtualbox", "VirtualBox" },
            { "hvm domu", "Xen HVM" },
            { "kvm", "QEMU/KVM" }
        };

        /// <summary>
        /// Each of the BIOS serial number, version and manufacturer is tested against every key by
        /// case-insensitive substring, so a version string containing "VBOX" reports VirtualBox.
        /// </summary>
        private static readonly Dictionary<string, string> VmBiosPatterns = new(StringComparer.OrdinalIgnoreCase)
        {
            { "vmware", "VMware" },
            { "virtualbox", "VirtualBox" },
            { "vbox", "VirtualBox" },
            { "qemu", "QEMU/KVM" },
            { "bochs", "Bochs/QEMU" },
            { "xen", "Xen" },
            { "parallels", "Parallels" },
            { "hyper-v", "Hyper-V" },
            { "seabios", "QEMU/KVM" }
        };

        // CPUID hypervisor vendor strings - extended to 12 bytes (3 registers)
        private static readonly Dictionary<string, string> HypervisorVendorStrings = new()
        {
            { "VMwareVMware", "VMware" },
            { "Microsoft Hv", "Hyper-V" },
            { "KVMKVMKVM", "KVM" },
            { "XenVMMXenVMM", "Xen" },
            { "VBoxVBoxVBox", "VirtualBox" },
            { "prl hyperv ", "Parallels" },
            { "TCGTCGTCGTCG", "QEMU TCG" },
            { "bhyve bhyve ", "bhyve" },
            { "ACRNACRNACRN", "ACRN" }
        };

        // Timeout for cloud metadata service checks (2 seconds to handle EC2 cold starts + Azure instability)
        private const int HttpClientTimeoutSeconds = 2;

        public WindowsComplianceService(ILogger logger, IHttpClientFactory httpClientFactory)
        {
            // ForContext tags every log event from this service with its type as the source
            // context.
            _logger = logger.ForContext<WindowsComplianceService>();
            _httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// A cached result is returned without taking the lock. Otherwise the caller waits on the
        /// semaphore, so concurrent callers queue behind one run. With useCache false a fresh run
        /// always happens and its result is not stored, so any earlier cached result stays in
        /// place.
        /// </summary>
        public async Task<ComplianceResult> IsCompliantAsync(bool useCache = true)
        {
            // Check cache first
            if (useCache && _cachedResult != null)
            {
                return _cachedResult;
            }

            // After Dispose, WaitAsync on the disposed SemaphoreSlim throws
            // ObjectDisposedException, so only cache hits still succeed at that point.
            await _cacheSemaphore.WaitAsync();
            try
            {
                // Double-check cache after acquiring lock
                if (useCache && _cachedResult != null)
                {
                    // Another caller may have filled the cache while this one waited; returning it
                    // avoids a second full probe run.
                    return _cachedResult;
                }

                var result = await RunComplianceChecksAsync();
                
                if (useCache)
                {
                    _cachedResult = result;
                }

                return result;
            }
            finally
            {
                // Released on every exit path, including the early return of a cached result
                // inside the lock.
                _cacheSemaphore.Release();
            }
        }

        /// <summary>
        /// Each check adds its name to executedChecks before it runs, then to passedChecks or
        /// failedChecks. On an early return the lists show how far the run got. For example, a WMI
        /// BIOS hit yields ChecksExecuted "CPUID,WMI_System,WMI_BIOS", ChecksPassed
        /// "CPUID,WMI_System" and ChecksFailed "WMI_BIOS".
        /// </summary>
        private async Task<ComplianceResult> RunComplianceChecksAsync()
        {
            _logger.Information("Starting compliance check");

            var stopwatch = Stopwatch.StartNew();
            var executedChecks = new List<string>();
            var passedChecks = new List<string>();
            var failedChecks = new List<string>();
            int cloudMetadataTimeouts = 0;
            // Replacing rather than clearing the dictionary keeps the previous result's
            // DiagnosticData unchanged by this run.
            _diagnosticData = new Dictionary<string, string>();

            try
            {
                // Collect BIOS information for diagnostics
                CollectBaseBoardInfo();
                // These collectors only record diagnostic values and play no part in the
                // compliance decision. Each one catches its own exceptions and stores a marker
                // instead.
                CollectChassisInfo();
                DetectHyperVEnabled();
                DetectWSL2Enabled();

                // Check CPUID hypervisor bit (most definitive check)
                executedChecks.Add("CPUID");
                // Positive when the hypervisor bit is set and the vendor signature is anything
                // other than a Hyper-V host without WMI VM markers.
                var cpuIdResult = CheckCpuIdHypervisorBit();
                if (cpuIdResult.IsVm || cpuIdResult.IsCloud)
                {
                    failedChecks.Add("CPUID");
                    return CreateNonCompliantResultWithDiagnostics(cpuIdResult, DetectionConfidence.High, "CPUID Hypervisor Bit", 
                        stopwatch, executedChecks, passedChecks, failedChecks, cloudMetadataTimeouts);
                }
                passedChecks.Add("CPUID");

                // Check WMI system info
                executedChecks.Add("WMI_System");
                var wmiSystemResult = CheckWmiSystemInfo();
                if (wmiSystemResult.IsVm || wmiSystemResult.IsCloud)
                {
                    failedChecks.Add("WMI_System");
                    return CreateNonCompliantResultWithDiagnostics(wmiSystemResult, DetectionConfidence.High, "WMI System Information",
                        stopwatch, executedChecks, passedChecks, failedChecks, cloudMetadataTimeouts);
                }
                passedChecks.Add("WMI_System");

                // Check WMI BIOS info
                executedChecks.Add("WMI_BIOS");
                var wmiBiosResult = CheckWmiBiosInfo();
                if (wmiBiosResult.IsVm || wmiBiosResult.IsCloud)
                {
                    failedChecks.Add("WMI_BIOS");
                    return CreateNonCompliantResultWithDiagnostics(wmiBiosResult, DetectionConfidence.High, "WMI BIOS Information",
                        stopwatch, executedChecks, passedChecks, failedChecks, cloudMetadataTimeouts);
                }
                passedChecks.Add("WMI_BIOS");

                // Check VM processes
                executedChecks.Add("VM_Processes");
                var vmProcessResult = CheckVmProcesses();
                // Only IsVm is tested because CheckVmProcesses never sets the cloud flag.
                if (vmProcessResult.IsVm)
                {
                    failedChecks.Add("VM_Processes");
                    return CreateNonCompliantResultWithDiagnostics(vmProcessResult, DetectionConfidence.High, "VM Guest Processes",
                        stopwatch, executedChecks, passedChecks, failedChecks, cloudMetadataTimeouts);
                }
                passedChecks.Add("VM_Processes");

                // Check cloud metadata services with timeout handling
                executedChecks.Add("AWS_Metadata");
                // The metadata probes are awaited one after another, not in parallel. Each HTTP
                // request can wait up to 2 seconds, so when every endpoint hangs these four steps
                // can take about 14 seconds: 4 for the two AWS requests, 2 each for Azure and GCP,
                // and 6 for the three other providers.
                var (awsResult, awsTimedOut) = await CheckAwsMetadataWithTimeoutAsync();
                if (awsTimedOut) cloudMetadataTimeouts++;
                // Only IsCloud is tested here, since the metadata probes report cloud or nothing.
                if (awsResult.IsCloud)
                {
                    failedChecks.Add("AWS_Metadata");
                    return CreateNonCompliantResultWithDiagnostics(awsResult, DetectionConfidence.High, "AWS Metadata Service",
                        stopwatch, executedChecks, passedChecks, failedChecks, cloudMetadataTimeouts);
                }
                passedChecks.Add("AWS_Metadata");

                executedChecks.Add("Azure_Metadata");
                var (azureResult, azureTimedOut) = await CheckAzureMetadataWithTimeoutAsync();
                if (azureTimedOut) cloudMetadataTimeouts++;
                if (azureResult.IsCloud)
                {
                    failedChecks.Add("Azure_Metadata");
                    return CreateNonCompliantResultWithDiagnostics(azureResult, DetectionConfidence.High, "Azure Metadata Service",
                        stopwatch, executedChecks, passedChecks, failedChecks, cloudMetadataTimeouts);
                }
                passedChecks.Add("Azure_Metadata");

                executedChecks.Add("GCP_Metadata");
                var (gcpResult, gcpTimedOut) = await CheckGcpMetadataWithTimeoutAsync();
                if (gcpTimedOut) cloudMetadataTimeouts++;
                if (gcpResult.IsCloud)
                {
                    failedChecks.Add("GCP_Metadata");
                    return CreateNonCompliantResultWithDiagnostics(gcpResult, DetectionConfidence.High, "GCP Metadata Service",
                        stopwatch, executedChecks, passedChecks, failedChecks, cloudMetadataTimeouts);
                }
                passedChecks.Add("GCP_Metadata");

                // Check other cloud providers
                executedChecks.Add("Other_Cloud");
                var (otherCloudResult, otherCloudTimedOut) = await CheckOtherCloudProvidersWithTimeoutAsync();
                if (otherCloudTimedOut) cloudMetadataTimeouts++;
                if (otherCloudResult.IsCloud)
                {
                    failedChecks.Add("Other_Cloud");
                    return CreateNonCompliantResultWithDiagnostics(otherCloudResult, DetectionConfidence.High, "Cloud Metadata Service",
                        stopwatch, executedChecks, passedChecks, failedChecks, cloudMetadataTimeouts);
                }
                passedChecks.Add("Other_Cloud");

                // All checks passed
                stopwatch.Stop();
                _logger.Information("All compliance checks passed - physical hardware detected");
                
                // The same five summary keys are written here, in the error path and in
                // CreateNonCompliantResultWithDiagnostics, so every outcome carries the same
                // summary shape.
                _diagnosticData["ChecksExecuted"] = string.Join(",", executedChecks);
                _diagnosticData["ChecksPassed"] = string.Join(",", passedChecks);
                _diagnosticData["ChecksFailed"] = string.Join(",", failedChecks);
                _diagnosticData["CloudMetadataTimeouts"] = cloudMetadataTimeouts.ToString();
                _diagnosticData["TotalCheckDurationMs"] = stopwatch.ElapsedMilliseconds.ToString();

                // Reached only when no probe returned a positive, including probes that failed
                // internally and reported "not detected".
                return new ComplianceResult
                {
                    IsCompliant = true,
                    MachineType = MachineType.Physical,
                    DetectedPlatform = "Physical Hardware",
                    Confidence = DetectionConfidence.High,
                    DetectionMethod = "All checks passed",
                    DiagnosticData = _diagnosticData
                };
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                // Logs the elapsed time and the number of failed checks. On this path that number
                // can only be zero, because any failed check has already returned.
                _logger.Error(ex, "Unhandled error during compliance check after {ElapsedMs}ms with {FailedCheckCount} failed checks",
                    stopwatch.ElapsedMilliseconds, failedChecks.Count);
                
                _diagnosticData["ChecksExecuted"] = string.Join(",", executedChecks);
                _diagnosticData["ChecksPassed"] = string.Join(",", passedChecks);
                _diagnosticData["ChecksFailed"] = string.Join(",", failedChecks);
                _diagnosticData["CloudMetadataTimeouts"] = cloudMetadataTimeouts.ToString();
                _diagnosticData["TotalCheckDurationMs"] = stopwatch.ElapsedMilliseconds.ToString();
                // The Error key appears only on this path; the other outcomes never set it.
                _diagnosticData["Error"] = ex.Message;

                // A null IsCompliant means "could not be determined" and is distinct from false,
                // so callers must handle three states.
                return new ComplianceResult
                {
                    IsCompliant = null, // Cannot determine compliance
                    MachineType = MachineType.Unknown,
                    ErrorMessage = $"Compliance check failed: {ex.Message}",
                    DiagnosticData = _diagnosticData
                };
            }
        }

        /// <summary>
        /// MachineType is chosen from IsCloud alone: Cloud when it is set, Virtual otherwise; IsVm
        /// is not read. For example, (true, "AWS EC2", true) gives Cloud with the reason "...cloud
        /// provider: AWS EC2". DiagnosticData is left unset here and attached by the wrapper below.
        /// </summary>
        private ComplianceResult CreateNonCompliantResult((bool IsVm, string? Platform, bool IsCloud) detection, DetectionConfidence confidence, string method)
        {
            var machineType = detection.IsCloud ? MachineType.Cloud : MachineType.Virtual;
            var reason = detection.IsCloud 
                ? $"Application is running on cloud provider: {detection.Platform}" 
                : $"Application is running on virtual machine: {detection.Platform}";

            _logger.Warning("Non-compliant environment detected via {Method}: {Platform} (Confidence: {Confidence})", 
                method, detection.Platform, confidence);

            return new ComplianceResult
            {
                IsCompliant = false,
                MachineType = machineType,
                DetectedPlatform = detection.Platform,
                NonCompliantReason = reason,
                Confidence = confidence,
                DetectionMethod = method
            };
        }

        /// <summary>
        /// Stops the stopwatch before reading it, so TotalCheckDurationMs covers the run up to the
        /// failing probe. It writes the summary keys and then hands the same dictionary to the
        /// result.
        /// </summary>
        private ComplianceResult CreateNonCompliantResultWithDiagnostics((bool IsVm, string? Platform, bool IsCloud) detection, DetectionConfidence confidence, 
            string method, Stopwatch stopwatch, List<string> executedChecks, List<string> passedChecks, List<string> failedChecks, int cloudMetadataTimeouts)
        {
            stopwatch.Stop();
            _diagnosticData["ChecksExecuted"] = string.Join(",", executedChecks);
            _diagnosticData["ChecksPassed"] = string.Join(",", passedChecks);
            _diagnosticData["ChecksFailed"] = string.Join(",", failedChecks);
            _diagnosticData["CloudMetadataTimeouts"] = cloudMetadataTimeouts.ToString();
            _diagnosticData["TotalCheckDurationMs"] = stopwatch.ElapsedMilliseconds.ToString();

            var result = CreateNonCompliantResult(detection, confidence, method);
            result.DiagnosticData = _diagnosticData;
            return result;
        }

        /// <summary>
        /// Reads CPUID leaf 1 for the hypervisor-present flag. If that flag is set, it reads leaf
        /// 0x40000000 for the vendor signature and maps the signature to a platform. Any signature
        /// it does not recognize still counts as a VM.
        /// </summary>
        private (bool IsVm, string? Platform, bool IsCloud) CheckCpuIdHypervisorBit()
        {
            try
            {
                // On processors without x86 CPUID support this check reports "not detected", which
                // the run treats as passed.
                if (!X86Base.IsSupported)
                {
                    _diagnosticData["CPUID_Supported"] = "false";
                    return (false, null, false);
                }

                _diagnosticData["CPUID_Supported"] = "true";

                // Check if hypervisor present bit is set (bit 31 of ECX register)
                var result = X86Base.CpuId(0x00000001, 0x00000000);
                // Masks bit 31 of ECX, the hypervisor-present flag named in the comment above.
                bool hypervisorPresent = (result.Ecx & 0x80000000) != 0;
                _diagnosticData["CPUID_HypervisorPresent"] = hypervisorPresent.ToString();

                if (!hypervisorPresent)
                {
                    return (false, null, false);
                }

                // Try to get hypervisor vendor signature (12-byte extended version)
                var result0x40000000 = X86Base.CpuId(0x40000000, 0x00000000);
                int ebx = result0x40000000.Ebx;
                int ecx = result0x40000000.Ecx;
                int edx = result0x40000000.Edx;

                // Extended signature spans EBX, ECX, EDX (12 bytes)
                var vendorBytes = new byte[12];
                // The signature is built from EBX, ECX and EDX in that order, each copied in the
                // machine's little-endian byte order. For example, "VMwa", "reVM" and "ware" join
                // to "VMwareVMware".
                BitConverter.GetBytes(ebx).CopyTo(vendorBytes, 0);
                BitConverter.GetBytes(ecx).CopyTo(vendorBytes, 4);
                BitConverter.GetBytes(edx).CopyTo(vendorBytes, 8);

                // Trailing NUL bytes are trimmed, so a nine-character signature such as
                // "KVMKVMKVM" compares equal to its table key.
                var hypervisorVendor = Encoding.ASCII.GetString(vendorBytes).TrimEnd('\0');
                _diagnosticData["CPUID_HypervisorVendor"] = hypervisorVendor ?? "Unknown";

                // Check for AWS EC2 (uses "EC2" in vendor signature)
                if (hypervisorVendor.Contains("EC2", StringComparison.OrdinalIgnoreCase))
                {
                    // This substring test runs before the table lookup, so any signature
                    // containing "EC2" reports AWS EC2 as a cloud.
                    return (true, "AWS EC2", true);
                }

                // Check for Hyper-V specifically - Microsoft Hyper-V without secondary BIOS indicators is physical hardware
                if (hypervisorVendor.Equals("Microsoft Hv", StringComparison.OrdinalIgnoreCase))
                {
                    // Verify it's actually a VM by checking for VM-specific indicators
                    var isActualVm = IsActualHyperVVirtualMachine();
                    // The Hyper-V signature alone is not taken as proof of a guest. WMI must also
                    // show a Microsoft "Virtual Machine" model or board; otherwise this check
                    // passes.
                    if (isActualVm)
                    {
                        return (true, "Hyper-V", false);
                    }
                    // Microsoft Hyper-V without VM indicators = physical hardware running Hyper-V
                    return (false, null, false);
                }

                // Check against other known hypervisor vendors
                foreach (var kvp in HypervisorVendorStrings)
                {
                    // Skipped because the Hyper-V branch above has already returned for this
                    // signature.
                    if (kvp.Key == "Microsoft Hv") continue; // Already handled above
                    if (hypervisorVendor.Equals(kvp.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        return (true, kvp.Value, false);
                    }
                }

                // Unrecognized hypervisor vendor
                return (true, $"Unknown Hypervisor ({hypervisorVendor})", false);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Failed to check CPUID hypervisor bit");
            }

            // Reached only after an exception was caught and logged.
            return (false, null, false);
        }

        /// <summary>
        /// Returns true when Win32_ComputerSystem shows exactly "Microsoft Corporation" and
        /// "Virtual Machine", ignoring case. Win32_BaseBoard is queried only when no
        /// computer-system row matched. This exact match is stricter than the Contains "Virtual"
        /// test in CheckWmiSystemInfo.
        /// </summary>
        private bool IsActualHyperVVirtualMachine()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Model, Manufacturer FROM Win32_ComputerSystem");
                foreach (ManagementObject obj in searcher.Get())
                {
                    var manufacturer = obj["Manufacturer"]?.ToString() ?? "";
                    var model = obj["Model"]?.ToString() ?? "";
                    
                    // Virtual Machine Model indicates actual VM, not just Hyper-V hosting
                    if (manufacturer.Equals("Microsoft Corporation", StringComparison.OrdinalIgnoreCase) && 
                        model.Equals("Virtual Machine", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                
                // Check BaseBoard as secondary indicator
                using var baseBoardSearcher = new ManagementObjectSearcher("SELECT Manufacturer, Product FROM Win32_BaseBoard");
                foreach (ManagementObject obj in baseBoardSearcher.Get())
                {
                    var manufacturer = obj["Manufacturer"]?.ToString() ?? "";
                    var product = obj["Product"]?.ToString() ?? "";
                    
                    if (manufacturer.Equals("Microsoft Corporation", StringComparison.OrdinalIgnoreCase) && 
                        product.Equals("Virtual Machine", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                
                return false;
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Failed to verify Hyper-V VM status, assuming physical hardware");
                // Returning false on error makes the CPUID check treat the Hyper-V signature as a
                // host and pass.
                return false; // Default to compliant (physical) if we can't verify
            }
        }

        /// <summary>
        /// For each Win32_ComputerSystem row it tests, in order: the cloud manufacturers, the
        /// Microsoft "Virtual" model for Hyper-V, the manufacturer patterns, then the model
        /// patterns. For example, manufacturer "innotek GmbH" reports VirtualBox.
        /// Win32_ComputerSystemProduct is queried only when nothing matched in the first query.
        /// </summary>
        private (bool IsVm, string? Platform, bool IsCloud) CheckWmiSystemInfo()
        {
            try
            {
                // Check Win32_ComputerSystem for manufacturer and model
                using var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem");
                foreach (ManagementObject obj in searcher.Get())
                {
                    var manufacturer = obj["Manufacturer"]?.ToString() ?? "";
                    var model = obj["Model"]?.ToString() ?? "";

                    // These keys are overwritten for each returned row, so if WMI returns several
                    // rows, the last one is recorded.
                    _diagnosticData["WMI_ComputerSystem_Manufacturer"] = manufacturer;
                    _diagnosticData["WMI_ComputerSystem_Model"] = model;

                    // Check for cloud providers first
                    if (manufacturer.Contains("Amazon EC2", StringComparison.OrdinalIgnoreCase))
                    {
                        return (true, "AWS EC2", true);
                    }

                    if (manufacturer.Contains("Google", StringComparison.OrdinalIgnoreCase))
                    {
                        return (true, "Google Cloud Platform", true);
                    }

                    // Check for Hyper-V specifically
                    if (manufacturer.Contains("Microsoft Corporation", StringComparison.OrdinalIgnoreCase) &&
                        model.Contains("Virtual", StringComparison.OrdinalIgnoreCase))
                    {
                        return (true, "Hyper-V", false);
                    }

                    // Check for other VMs
                    foreach (var kvp in VmManufacturerPatterns)
                    {
                        if (manufacturer.Contains(kvp.Key, StringComparison.OrdinalIgnoreCase))
                        {
                            return (true, kvp.Value, false);
                        }
                    }

                    foreach (var kvp in VmModelPatterns)
                    {
                        if (model.Contains(kvp.Key, StringComparison.OrdinalIgnoreCase))
                        {
                            return (true, kvp.Value, false);
                        }
                    }
                }

                // Check Win32_ComputerSystemProduct
                using var productSearcher = new ManagementObjectSearcher("SELECT UUID, Vendor, Name FROM Win32_ComputerSystemProduct");
                foreach (ManagementObject obj in productSearcher.Get())
                {
                    var uuid = obj["UUID"]?.ToString() ?? "";
                    var vendor = obj["Vendor"]?.ToString() ?? "";
                    var name = obj["Name"]?.ToString() ?? "";

                    _diagnosticData["WMI_ComputerSystemProduct_UUID"] = uuid;
                    _diagnosticData["WMI_ComputerSystemProduct_Vendor"] = vendor;
                    _diagnosticData["WMI_ComputerSystemProduct_Name"] = name;

                    // Check for AWS-specific UUID format
                    if (uuid.StartsWith("EC2", StringComparison.OrdinalIgnoreCase))
                    {
                        return (true, "AWS EC2", true);
                    }

                    if (vendor.Contains("Amazon EC2", StringComparison.OrdinalIgnoreCase))
                    {
                        return (true, "AWS EC2", true);
                    }

                    // Check VM vendors
                    foreach (var kvp in VmManufacturerPatterns)
                    {
                        // Vendor strings reuse the manufacturer table, so a vendor such as
                        // "VMware, Inc." reports VMware.
                        if (vendor.Contains(kvp.Key, StringComparison.OrdinalIgnoreCase))
                        {
                            return (true, kvp.Value, false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Failed to check WMI system information");
            }

            return (false, null, false);
        }

        private (bool IsVm, string? Platform, bool IsCloud) CheckWmiBiosInfo()
        {
            try
            {
                // All three values are recorded in the diagnostics before any of them is tested,
                // so they are present even when a match returns early.
                using var searcher = new ManagementObjectSearcher("SELECT SerialNumber, Version, Manufacturer FROM Win32_BIOS");
                foreach (ManagementObject obj in searcher.Get())
                {
                    var serialNumber = obj["SerialNumber"]?.ToString() ?? "";
                    var version = obj["Version"]?.ToString() ?? "";
                    var manufacturer = obj["Manufacturer"]?.ToString() ?? "";

                    _diagnosticData["WMI_BIOS_Manufacturer"] = manufacturer;
                    _diagnosticData["WMI_BIOS_Version"] = version;
                    _diagnosticData["WMI_BIOS_SerialNumber"] = serialNumber;

                    // The values are tested in the order serial, version, manufacturer, and the
                    // cloud tests run before the VM table for each value. A value containing both
                    // "amazon" and "xen" therefore reports AWS EC2. Empty or whitespace values are
                    // skipped.
                    foreach (var value in new[] { serialNumber, version, manufacturer })
                    {
                        if (string.IsNullOrWhiteSpace(value))
                        {
                            continue;
                        }

                        // Cloud provider BIOS checks
                        if (value.Contains("amazon", StringComparison.OrdinalIgnoreCase) ||
                            value.Contains("EC2", StringComparison.OrdinalIgnoreCase))
                        {
                            return (true, "AWS EC2", true);
                        }

                        if (value.Contains("Google", StringComparison.OrdinalIgnoreCase))
                        {
                            return (true, "Google Cloud Platform", true);
                        }

                        // VM BIOS checks
                        foreach (var kvp in VmBiosPatterns)
                        {
                            if (value.Contains(kvp.Key, StringComparison.OrdinalIgnoreCase))
                            {
                                return (true, kvp.Value, false);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Failed to check WMI BIOS information");
            }

            return (false, null, false);
        }

        /// <summary>
        /// Looks for known guest-tool process names in a case-insensitive set of running process
        /// names. ProcessName excludes the ".exe" extension, so the table holds bare names.
        /// </summary>
        private (bool IsVm, string? Platform, bool IsCloud) CheckVmProcesses()
        {
            try
            {
                var vmProcesses = new[]
                {
                    ("vmtoolsd", "VMware"),
                    ("vmwaretray", "VMware"),
                    ("vmwareuser", "VMware"),
                    ("VBoxService", "VirtualBox"),
                    ("VBoxTray", "VirtualBox"),
                    ("prl_tools", "Parallels"),
                    ("prl_cc", "Parallels")
                };

                var runningProcesses = Process.GetProcesses()
                    .Select(p => 
                    {
                        // Reading ProcessName can throw, for example when the process has already
                        // exited; such entries become null and are filtered out.
                        try { return p.ProcessName; }
                        catch { return null; }
                    })
                    .Where(n => n != null)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // The table is scanned in order, so if tools from two products are running, the
                // earlier entry decides the reported platform.
                foreach (var (processName, vmType) in vmProcesses)
                {
                    if (runningProcesses.Contains(processName))
                    {
                        return (true, vmType, false);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Failed to check processes");
            }

            return (false, null, false);
        }

        /// <summary>
        /// Uses the token flow: a PUT for a session token, then a GET of the metadata root carrying
        /// that token. AWS EC2 is reported only when both responses are 2xx; if the token request
        /// fails, no plain GET is tried.
        /// </summary>
        private async Task<(bool IsVm, string? Platform, bool IsCloud)> CheckAwsMetadataAsync()
        {
            try
            {
                using var httpClient = _httpClientFactory.CreateClient();
                // The timeout applies per request, and when it expires it surfaces as
                // TaskCanceledException, which is swallowed below.
                httpClient.Timeout = TimeSpan.FromSeconds(HttpClientTimeoutSeconds);

                // Try IMDSv2 (token-based)
                var tokenRequest = new HttpRequestMessage(HttpMethod.Put, "http://169.254.169.254/latest/api/token");
                // The requested token lifetime is 21600 seconds, which is six hours.
                tokenRequest.Headers.Add("X-aws-ec2-metadata-token-ttl-seconds", "21600");

                var tokenResponse = await httpClient.SendAsync(tokenRequest);
                if (tokenResponse.IsSuccessStatusCode)
                {
                    var token = await tokenResponse.Content.ReadAsStringAsync();

                    // Use token to get metadata
                    var request = new HttpRequestMessage(HttpMethod.Get, "http://169.254.169.254/latest/meta-data/");
                    request.Headers.Add("X-aws-ec2-metadata-token", token);

                    var response = await httpClient.SendAsync(request);
                    if (response.IsSuccessStatusCode)
                    {
                        return (true, "AWS EC2", true);
                    }
                }
            }
            catch (TaskCanceledException) { }
            catch (HttpRequestException) { }
            catch (Exception ex)
            {
                // Only unexpected errors are logged; timeouts and connection failures return "not
                // detected" silently.
                _logger.Warning(ex, "Error checking AWS metadata");
            }

            return (false, null, false);
        }

        /// <summary>
        /// Any 2xx response to the instance endpoint with the Metadata header set is taken as
        /// Azure; the body is not read.
        /// </summary>
        private async Task<(bool IsVm, string? Platform, bool IsCloud)> CheckAzureMetadataAsync()
        {
            try
            {
                using var httpClient = _httpClientFactory.CreateClient();
                httpClient.Timeout = TimeSpan.FromSeconds(HttpClientTimeoutSeconds);

                var request = new HttpRequestMessage(HttpMethod.Get, "http://169.254.169.254/metadata/instance?api-version=2021-02-01");
                request.Headers.Add("Metadata", "true");

                var response = await httpClient.SendAsync(request);
                if (response.IsSuccessStatusCode)
                {
                    return (true, "Microsoft Azure", true);
                }
            }
            catch (TaskCanceledException) { }
            catch (HttpRequestException) { }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Error checking Azure metadata");
            }

            return (false, null, false);
        }

        /// <summary>
        /// Uses a host name rather than an address. Off GCP a failed name lookup surfaces as
        /// HttpRequestException and yields "not detected".
        /// </summary>
        private async Task<(bool IsVm, string? Platform, bool IsCloud)> CheckGcpMetadataAsync()
        {
            try
            {
                using var httpClient = _httpClientFactory.CreateClient();
                httpClient.Timeout = TimeSpan.FromSeconds(HttpClientTimeoutSeconds);

                var request = new HttpRequestMessage(HttpMethod.Get, "http://metadata.google.internal/computeMetadata/v1/");
                request.Headers.Add("Metadata-Flavor", "Google");

                var response = await httpClient.SendAsync(request);
                if (response.IsSuccessStatusCode)
                {
                    return (true, "Google Cloud Platform", true);
                }
            }
            catch (TaskCanceledException) { }
            catch (HttpRequestException) { }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Error checking GCP metadata");
            }

            return (false, null, false);
        }

        /// <summary>
        /// Runs three probes one after another, each with its own client and its own try block, so
        /// an error in one does not stop the next. The first 2xx response wins.
        /// </summary>
        private async Task<(bool IsVm, string? Platform, bool IsCloud)> CheckOtherCloudProvidersAsync()
        {
            // DigitalOcean
            try
            {
                using var httpClient = _httpClientFactory.CreateClient();
                httpClient.Timeout = TimeSpan.FromSeconds(HttpClientTimeoutSeconds);

                // A plain GET with no headers; any 2xx response here is reported as DigitalOcean.
                var response = await httpClient.GetAsync("http://169.254.169.254/metadata/v1/");
                if (response.IsSuccessStatusCode)
                {
                    return (true, "DigitalOcean", true);
                }
            }
            catch (TaskCanceledException) { }
            catch (HttpRequestException) { }
            catch (Exception) { }

            // Oracle Cloud
            try
            {
                using var httpClient = _httpClientFactory.CreateClient();
                httpClient.Timeout = TimeSpan.FromSeconds(HttpClientTimeoutSeconds);

                var request = new HttpRequestMessage(HttpMethod.Get, "http://169.254.169.254/opc/v2/instance/");
                // The header is sent exactly as shown; any 2xx response is reported as Oracle
                // Cloud.
                request.Headers.Add("Authorization", "Bearer Oracle");

                var response = await httpClient.SendAsync(request);
                if (response.IsSuccessStatusCode)
                {
                    return (true, "Oracle Cloud", true);
                }
            }
            catch (TaskCanceledException) { }
            catch (HttpRequestException) { }
            catch (Exception) { }

            // Alibaba Cloud
            try
            {
                using var httpClient = _httpClientFactory.CreateClient();
                httpClient.Timeout = TimeSpan.FromSeconds(HttpClientTimeoutSeconds);

                // Uses a different address from the other probes; any 2xx response is reported as
                // Alibaba Cloud.
                var response = await httpClient.GetAsync("http://100.100.100.200/latest/meta-data/");
                if (response.IsSuccessStatusCode)
                {
                    return (true, "Alibaba Cloud", true);
                }
            }
            catch (TaskCanceledException) { }
            catch (HttpRequestException) { }
            catch (Exception) { }

            return (false, null, false);
        }

        /// <summary>
        /// Delegates to CheckAwsMetadataAsync and turns any exception that escapes it into a
        /// not-detected result, so the run moves on to the next probe.
        /// </summary>
        private async Task<((bool IsVm, string? Platform, bool IsCloud) result, bool timedOut)> CheckAwsMetadataWithTimeoutAsync()
        {
            try
            {
                var result = await CheckAwsMetadataAsync();
                return (result, false);
            }
            catch (Exception)
            {
                return ((false, null, false), false);
            }
        }

        /// <summary>
        /// Same wrapping as the AWS variant, applied to the Azure probe.
        /// </summary>
        private async Task<((bool IsVm, string? Platform, bool IsCloud) result, bool timedOut)> CheckAzureMetadataWithTimeoutAsync()
        {
            try
            {
                var result = await CheckAzureMetadataAsync();
                return (result, false);
            }
            catch (Exception)
            {
                return ((false, null, false), false);
            }
        }

        /// <summary>
        /// Same wrapping as the AWS variant, applied to the GCP probe.
        /// </summary>
        private async Task<((bool IsVm, string? Platform, bool IsCloud) result, bool timedOut)> CheckGcpMetadataWithTimeoutAsync()
        {
            try
            {
                var result = await CheckGcpMetadataAsync();
                return (result, false);
            }
            catch (Exception)
            {
                return ((false, null, false), false);
            }
        }

        /// <summary>
        /// Same wrapping as the AWS variant, applied to the three-provider probe.
        /// </summary>
        private async Task<((bool IsVm, string? Platform, bool IsCloud) result, bool timedOut)> CheckOtherCloudProvidersWithTimeoutAsync()
        {
            try
            {
                var result = await CheckOtherCloudProvidersAsync();
                return (result, false);
            }
            catch (Exception)
            {
                return ((false, null, false), false);
            }
        }

        /// <summary>
        /// Records the board manufacturer and product for diagnostics only. A WMI failure is stored
        /// under WMI_BaseBoard_Error instead of being thrown.
        /// </summary>
        private void CollectBaseBoardInfo()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Product FROM Win32_BaseBoard");
                foreach (ManagementObject obj in searcher.Get())
                {
                    var manufacturer = obj["Manufacturer"]?.ToString() ?? "";
                    var product = obj["Product"]?.ToString() ?? "";
                    _diagnosticData["WMI_BaseBoard_Manufacturer"] = manufacturer;
                    _diagnosticData["WMI_BaseBoard_Product"] = product;
                }
            }
            catch (Exception ex)
            {
                _diagnosticData["WMI_BaseBoard_Error"] = ex.Message;
            }
        }

        private void CollectChassisInfo()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT ChassisTypes FROM Win32_SystemEnclosure");
                foreach (ManagementObject obj in searcher.Get())
                {
                    // ChassisTypes is read as a ushort array and joined with commas, so [3]
                    // becomes "3". A missing or differently typed value becomes an empty string.
                    var chassisTypes = obj["ChassisTypes"] as ushort[];
                    var typeString = chassisTypes != null ? string.Join(",", chassisTypes) : "";
                    _diagnosticData["WMI_SystemEnclosure_ChassisTypes"] = typeString;
                }
            }
            catch (Exception ex)
            {
                _diagnosticData["WMI_SystemEnclosure_Error"] = ex.Message;
            }
        }

        /// <summary>
        /// Sets HyperVEnabled to true if either registry key exists; the vmms service key is
        /// checked only when the Virtualization key is missing. The value is recorded for
        /// diagnostics and is not read by any check in this class.
        /// </summary>
        private void DetectHyperVEnabled()
        {
            try
            {
                // Try multiple detection methods for Hyper-V
                bool hypervEnabled = false;
                
                // Method 1: Check Windows NT Virtualization registry
                using var virtKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Virtualization");
                if (virtKey != null)
                {
                    hypervEnabled = true;
                }
                else
                {
                    // Method 2: Check VMMS service
                    using var vmmsKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\vmms");
                    if (vmmsKey != null)
                    {
                        hypervEnabled = true;
                    }
                }
                
                _diagnosticData["HyperVEnabled"] = hypervEnabled.ToString();
            }
            catch (Exception)
            {
                _diagnosticData["HyperVEnabled"] = "Unknown";
            }
        }

        private void DetectWSL2Enabled()
        {
            try
            {
                // Check if WSL2 is installed by looking for the WSL registry key
                using var wslKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Lxss");
                // Reads the current user's hive, so the result can differ between users on the
                // same machine.
                bool wsl2Enabled = wslKey != null;
                
                // Also check for WSL2 kernel component
                var wslKernelPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "lxss", "tools", "kernel");
                // Tests the folder that would contain the kernel file, under the system directory,
                // not the file itself.
                bool kernelExists = Directory.Exists(Path.GetDirectoryName(wslKernelPath));
                
                // Stored as "True" when either the registry key or the folder is present, and as
                // "Unknown" if an exception occurs.
                _diagnosticData["WSL2Enabled"] = (wsl2Enabled || kernelExists).ToString();
            }
            catch (Exception)
            {
                _diagnosticData["WSL2Enabled"] = "Unknown";
            }
        }

        /// <summary>
        /// Follows the standard dispose pattern so a derived class can add its own cleanup by
        /// overriding Dispose(bool).
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _disposed flag makes repeated calls no-ops, so the semaphore is disposed at most
        /// once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _cacheSemaphore?.Dispose();
                }
                _disposed = true;
            }
        }
    }
}
