using System.IO.Pipes;
using AirPods.NoKernel.Core;

namespace AirPods.NoKernel.DriverBridge;

/// <summary>
/// The verdict on one pipe peer.
/// </summary>
public sealed record BridgeClientVerdict(bool Trusted, string Reason)
{
    public static BridgeClientVerdict Allowed(string reason) => new(true, reason);

    public static BridgeClientVerdict Refused(string reason) => new(false, reason);
}

/// <summary>
/// Who may connect to the control pipe: the bridge itself and EvnoTix,
/// recognised by its package family, its package folder or its install
/// folder.
/// </summary>
public sealed class BridgeClientPolicy
{
    /// <summary>
    /// EvnoTix's own package family.
    /// </summary>
    public const string EvnoTixPackageFamilyName = "LorneDex.EvnoTix_7q6cadcdga3ka";

    private const string EvnoTixPackageName = "LorneDex.EvnoTix";
    private const string EvnoTixPublisherId = "7q6cadcdga3ka";
    private readonly string? _bridgeImagePath;
    private readonly string _windowsAppsRoot;
    private readonly string _evnoTixInstallRoot;

    public BridgeClientPolicy(string bridgeImagePath, string? programFiles = null, bool trustAnyClient = false)
    {
        var files = programFiles
            ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        _bridgeImagePath = Normalize(bridgeImagePath);
        _windowsAppsRoot = DirectoryPrefix(Path.Combine(files, "WindowsApps"));
        _evnoTixInstallRoot = DirectoryPrefix(Path.Combine(files, "EvnoTix"));
        TrustAnyClient = trustAnyClient;
    }

    /// <summary>
    /// When set, any connectable peer is accepted.
    /// </summary>
    public bool TrustAnyClient { get; }

    /// <remarks>
    /// A package family match is accepted, any other package is refused.
    /// An unpackaged client is accepted when it is the bridge itself, sits
    /// in a EvnoTix package folder, or lies under the EvnoTix install
    /// folder.
    /// </remarks>
    public BridgeClientVerdict Evaluate(PipePeerIdentity? client)
    {
        if (TrustAnyClient)
        {
            return BridgeClientVerdict.Allowed("any_client_allowed");
        }

        if (client is null)
        {
            return BridgeClientVerdict.Refused("client_unknown");
        }

        // The package family is checked before IsPackaged, so EvnoTix is accepted whether or
        // not it is reported as packaged.
        if (client.PackageFamilyName.Equals(EvnoTixPackageFamilyName, StringComparison.OrdinalIgnoreCase))
        {
            return BridgeClientVerdict.Allowed("evnotix_package");
        }

        // A packaged peer from any other family is refused here, so packaged apps never reach the
        // path checks below.
        if (client.IsPackaged)
        {
            return BridgeClientVerdict.Refused("other_package");
        }

        // The image path is made absolute first, so relative segments cannot slip past the prefix
        // checks.
        var image = Normalize(client.ImagePath);
        if (image is null)
        {
            return BridgeClientVerdict.Refused("client_unknown");
        }

        if (_bridgeImagePath is not null && image.Equals(_bridgeImagePath, StringComparison.OrdinalIgnoreCase))
        {
            return BridgeClientVerdict.Allowed("bridge_itself");
        }

        if (IsInEvnoTixPackageFolder(image))
        {
            return BridgeClientVerdict.Allowed("evnotix_package_folder");
        }

        // The prefix ends with a separator, so a sibling folder whose name only begins with
        // EvnoTix does not match.
        return image.StartsWith(_evnoTixInstallRoot, StringComparison.OrdinalIgnoreCase)
            ? BridgeClientVerdict.Allowed("evnotix_install")
            : BridgeClientVerdict.Refused("unknown_client");
    }

    /// <remarks>
    /// Under C:\Program Files\WindowsApps only the immediate child must be
    /// a folder of the EvnoTix package family; anything below it is
    /// ordinary app content.
    /// </remarks>
    private bool IsInEvnoTixPackageFolder(string image)
    {
        if (!image.StartsWith(_windowsAppsRoot, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // For example, for a path under the WindowsApps prefix, the folder name is the part up to
        // the next separator, and it must begin with the package name plus "_" and end with "__"
        // plus the publisher id.
        var relative = image[_windowsAppsRoot.Length..];
        var separator = relative.IndexOf(Path.DirectorySeparatorChar);
        // A separator at index 0 or no separator at all means there is no package folder name, or
        // the path names the folder itself rather than a file inside it.
        if (separator <= 0)
        {
            return false;
        }

        var folder = relative[..separator];
        return folder.StartsWith(EvnoTixPackageName + "_", StringComparison.OrdinalIgnoreCase)
            && folder.EndsWith("__" + EvnoTixPublisherId, StringComparison.OrdinalIgnoreCase);
    }

    private static string? Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            // A path that cannot be resolved gives null, which Evaluate refuses as client_unknown.
            return Path.GetFullPath(path);
        }
        catch (Exception exception) when (exception is ArgumentException
                                              or NotSupportedException
                                              or PathTooLongException)
        {
            return null;
        }
    }

    private static string DirectoryPrefix(string path)
    {
        // Trailing separators are trimmed and exactly one is added back, so prefix tests only
        // match at whole folder boundaries.
        return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    }
}

/// <summary>
/// The real client check: reads the connected peer's identity off the pipe
/// and applies the policy; a refusal is reported through the callback.
/// </summary>
public sealed class WindowsBridgeClientVerifier : IBridgeClientVerifier
{
    private readonly BridgeClientPolicy _policy;
    private readonly Action<BridgeClientVerdict, PipePeerIdentity?>? _onRefused;

    public WindowsBridgeClientVerifier(
        BridgeClientPolicy policy,
        Action<BridgeClientVerdict, PipePeerIdentity?>? onRefused = null)
    {
        _policy = policy;
        _onRefused = onRefused;
    }

    public BridgeClientVerdict Verify(NamedPipeServerStream connection)
    {
        // A null identity is passed on as it is, and the policy refuses it unless any client is
        // trusted.
        var client = PipePeerIdentityReader.TryReadClient(connection);
        var verdict = _policy.Evaluate(client);
        if (!verdict.Trusted)
        {
            _onRefused?.Invoke(verdict, client);
        }

        return verdict;
    }
}
