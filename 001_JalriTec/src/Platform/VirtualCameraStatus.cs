/*
 * Holds a virtual-camera check result; Ready is true only when Problem is None.
 */
namespace JalriTec.Platform;

/// <summary>
/// 仮想カメラの事前検査の結果(問題の種類・デバイス・説明)。
/// </summary>
public sealed record VirtualCameraStatus(
    VirtualCameraProblem Problem,
    string? Device,
    string Message)
{
    public bool Ready => Problem == VirtualCameraProblem.None;
}
