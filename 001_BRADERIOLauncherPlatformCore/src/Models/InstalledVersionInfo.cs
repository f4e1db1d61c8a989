/*
 * Record of one installed version, written to the state file after each install and read back
 * before launching.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BRADERIO.Launcher.Platform.Core.Models
{
    public sealed class InstalledVersionInfo
    {
        public string Version { get; set; } = "";
        public string InstallPath { get; set; } = "";
        public string InstalledUtc { get; set; } = "";
        public string Channel { get; set; } = "";
    }
}
