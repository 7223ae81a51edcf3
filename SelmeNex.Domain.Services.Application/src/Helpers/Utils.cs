/*
 * Adds one rule to a directory's access control list that gives the world SID (Everyone) full
 * control.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SelmeNex.Domain.Services.Application.Helpers
{
    public static class Utils
    {
        public static void GrantAllUsersWriteAccess(string fullPath)
        {
            var dInfo = new DirectoryInfo(fullPath);
            var dSecurity = dInfo.GetAccessControl();
            // ObjectInherit and ContainerInherit with NoPropagateInherit make the rule reach the
            // directory's immediate files and subfolders but not deeper levels.
            dSecurity.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
            dInfo.SetAccessControl(dSecurity);
        }
    }
}
