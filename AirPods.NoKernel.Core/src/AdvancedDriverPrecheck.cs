/*
 * Reduces an advanced-driver setup snapshot to five health flags and picks one elevated-setup
 * reason from them. Where a status is unknown, the flags lean toward healthy, so only known
 * problems produce a reason.
 */
namespace AirPods.NoKernel.Core;

public sealed record AdvancedDriverPrecheck(
    bool PackagePresent,
    bool TestModeOn,
    bool RebootRequired,
    bool CertificateTrusted,
    bool DriverInstalled)
{
    /// <summary>
    /// Every flag holds its healthy value, so ElevatedReason is None, and a null snapshot never
    /// reports a setup need.
    /// </summary>
    public static AdvancedDriverPrecheck Unknown { get; } = new(
        PackagePresent: true,
        TestModeOn: true,
        RebootRequired: false,
        CertificateTrusted: true,
        DriverInstalled: true);

    public static AdvancedDriverPrecheck FromSnapshot(AdvancedDriverSetupSnapshot? snapshot)
    {
        if (snapshot is null)
            return Unknown;

        return new AdvancedDriverPrecheck(
            PackagePresent: snapshot.Package is not null,
            TestModeOn: snapshot.TestMode.TestSigningEnabled != false,
            RebootRequired: snapshot.TestMode.RequiresRestart || snapshot.Kernel.RestartRequired,
            CertificateTrusted: snapshot.CertificateTrust.State != DriverCertificateTrustState.NotTrusted,
            DriverInstalled: snapshot.Kernel.Installed);
    }

    public AdvancedDriverElevatedReason ElevatedReason
    {
        get
        {
            // Checks run in priority order and the first failing one wins: a pending reboot with
            // Test Mode also off reports RebootRequired, not TestModeOff.
            if (RebootRequired)
                return AdvancedDriverElevatedReason.RebootRequired;
            if (!TestModeOn)
                return AdvancedDriverElevatedReason.TestModeOff;
            if (!CertificateTrusted)
                return AdvancedDriverElevatedReason.CertificateNotTrusted;
            if (!DriverInstalled || !PackagePresent)
                return AdvancedDriverElevatedReason.DriverNotInstalled;
            return AdvancedDriverElevatedReason.None;
        }
    }
}
