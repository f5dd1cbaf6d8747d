/*
 * Holds one static, writable port number setting, 49157 unless reassigned at runtime.
 */
namespace ZalvaNor.LauncherCore.Networking {
    public class MasterLauncherSettings {
        public static ushort ServerPort = 49157;
    }
}
