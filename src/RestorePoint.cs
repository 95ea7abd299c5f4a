/*
 * Creates a System Restore point through the WMI SystemRestore class. It turns the numeric result,
 * or any exception, into a message for the user.
 */
using System;
using System.Management;

namespace RenlaNix
{
    internal static class RestorePoint
    {
        // Creates a System Restore point. Returns null on success, or the
        // reason when it fails (the usual one: System Restore is off).
        public static string Create(string description)
        {
            try
            {
                // The SystemRestore class is reached through root\default.
                var scope = new ManagementScope(@"\\.\root\default");
                using (var cls = new ManagementClass(scope, new ManagementPath("SystemRestore"), new ObjectGetOptions()))
                {
                    ManagementBaseObject inArgs = cls.GetMethodParameters("CreateRestorePoint");
                    inArgs["Description"] = description;
                    inArgs["RestorePointType"] = 12;   // MODIFY_SETTINGS
                    inArgs["EventType"] = 100;         // BEGIN_SYSTEM_CHANGE
                    ManagementBaseObject outArgs = cls.InvokeMethod("CreateRestorePoint", inArgs, null);
                    // 0 means success and returns null, and 1058 gets the System Restore message.
                    // Other codes and all exceptions get generic text, so the method never throws.
                    uint code = Convert.ToUInt32(outArgs["ReturnValue"]);
                    if (code == 0) return null;
                    if (code == 1058) return "System Restore is turned off on this PC. Turn on System Protection for drive C: to use restore points.";
                    return "Windows could not create a restore point (code " + code + "). System Protection may be off.";
                }
            }
            catch (Exception e) { return "Windows could not create a restore point: " + e.Message; }
        }
    }
}
