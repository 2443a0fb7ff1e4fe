/*
 * Always builds the Linux platform services, whatever system is running.
 */
namespace JalriTec.Platform;

/// <summary>実行中のプラットフォームの能力を作る。</summary>
public static class PlatformFactory
{
    public static IPlatformServices Create() => new Linux.LinuxPlatform();
}
