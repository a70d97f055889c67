/*
 * Plain data records for reporting feature support and runtime checks; the health report groups
 * named checks with an overall status and the time it was generated.
 */
namespace AirPods.NoKernel.Core;

public sealed record FeatureCapability(
    string Feature,
    FeatureStatus Status,
    string ApiUsed,
    string Accuracy,
    string Notes);

public sealed record FeatureAvailability(
    string Feature,
    string Status,
    string Reason);

public sealed record RuntimeCapabilityCheck(
    string Name,
    string Status,
    string Detail);

public sealed record NoKernelHealthReport(
    string OverallStatus,
    RuntimeCapabilityCheck[] Checks,
    DateTimeOffset GeneratedAt);
