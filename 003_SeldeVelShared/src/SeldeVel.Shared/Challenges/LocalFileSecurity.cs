/*
 * Locks a file's ACL to the current Windows user and checks whether that lock is in place. On
 * other operating systems the lock does nothing and the check reports true.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace SeldeVel.Shared.Challenges;

public static class LocalFileSecurity
{
    public static void RestrictToCurrentUser(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        using var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
        var sid = identity.User ?? throw new InvalidOperationException("Current Windows user has no SID.");
        var security = new FileSecurity();
        // Protecting the ACL drops inherited entries, so the single full-control rule for the user
        // becomes the only access rule.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.SetOwner(sid);
        security.AddAccessRule(new FileSystemAccessRule(
            sid,
            FileSystemRights.FullControl,
            AccessControlType.Allow));
        // Writes the owner and the protected rule set to the file.
        new FileInfo(path).SetAccessControl(security);
    }

    public static bool IsRestrictedToCurrentUser(string path)
        => !OperatingSystem.IsWindows() || WindowsOnlyRestricted(path);

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool WindowsOnlyRestricted(string path)
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
            var sid = identity.User;
            var security = new FileInfo(path).GetAccessControl();
            if (sid is null || !security.AreAccessRulesProtected)
            {
                return false;
            }

            // Inherited rules are included, so any entry for another identity or any Deny fails
            // the check; an empty rule list also fails.
            var rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier))
                .Cast<FileSystemAccessRule>()
                .ToArray();
            return rules.Length > 0
                && rules.All(rule => rule.AccessControlType == AccessControlType.Allow && rule.IdentityReference.Equals(sid));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
