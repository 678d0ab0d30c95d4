using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
namespace NordeTiaLicenseTools
{
internal static class LicenseCommon
{
    /// <summary>
    /// The first entry is the base license and ticks nothing. Each other entry is matched by
    /// HwidForm.ApplyProductChoiceToRequest through a substring of its text, and only the PRO
    /// entry contains "pro".
    /// </summary>
    public static readonly string[] ProductList = new string[]
    {
        "Base license",
        "SDC vehicles source-pack",
        "WSDC32 vehicles source-pack",
        "SDx_NET vehicles source-pack",
        "SD3 vehicles source-pack",
        "AddOn Help",
        "AddOn Actuators",
        "AddOn Cycles",
        "AddOn Models",
        "AddOn Actuators + Cycles Bundle",
        "PRO license"
    };

    /// <summary>
    /// On Windows this is the framework's own text, such as "Microsoft Windows NT 10.0.19045.0".
    /// </summary>
    public static string CurrentWindowsName()
    {
        return Environment.OSVersion.ToString();
    }

    public static string CurrentHwid()
    {
        return Hash(Environment.MachineName + "|" + CurrentCpuHwid() + "|" + CurrentStorageHwid());
    }

    public static string CurrentCpuHwid()
    {
        return Hash(Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") + "|" + Environment.ProcessorCount);
    }

    public static string CurrentStorageHwid()
    {
        // The framework's own assembly lies on the drive the system runs from.
        DriveInfo drive = new DriveInfo(Path.GetPathRoot(typeof(object).Assembly.Location));
        return Hash(drive.Name + "|" + drive.DriveFormat + "|" + drive.TotalSize);
    }

    /// <summary>
    /// The first 8 bytes of the SHA-256 of the text, as upper-case hex in dash-separated groups
    /// of four, for example "AB12-CD34-EF56-7890".
    /// </summary>
    private static string Hash(string text)
    {
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 8; i++)
            {
                if (i > 0 && i % 2 == 0)
                    sb.Append('-');
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
}
