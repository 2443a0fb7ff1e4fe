/*
 * Shared constants for the wire protocol between the PC host and the phone: protocol versions,
 * handshake markers, reply status codes, role bytes, frame type numbers, capability names, size
 * limits, call audio framing and timing values. Code on both ends compares received bytes and
 * fields against these numbers, so each value here is part of the wire format and must match the
 * phone side exactly. Changing or reusing a number changes what a peer understands a frame or
 * reply to mean.
 */
using System.Text;

namespace JalriTec.Core;

/// <summary>Protokoll-Konstanten. Spiegelt JalriTec/app/.../Protocol.kt.</summary>
public static class Protocol
{
    /// <summary>Protokollversion. 2: Device-Handschlag+Pings, clipimage, handoff,
    /// phonefiles. 1: Rückfälle für frischgekoppelte Geräte.</summary>
    public const int Version = 3;
    public const int MirrorVersion = 2;
    public const int LegacyVersion = 1;

    public static readonly byte[] Magic = { 0x56, 0x4C, 0x4E, 0x4B }; // "VLNK"
    public static readonly byte[] TranscriptLabel =
        Encoding.ASCII.GetBytes("JalriTec handshake v2");

    // Antwortstatus.
    public const int StOk = 0;
    /// <summary>
    /// Reply status codes are small integers; 0 is success and each nonzero value names exactly one
    /// reason for refusal.
    /// </summary>
    public const int StVersion = 1;
    public const int StUnknownPc = 2;
    /// <summary>Die Stelle steht im Handy auf „Zugang aus“.</summary>
    public const int StPairClosed = 3;
    public const int StPairLocked = 4;
    /// <summary>Schlüsselnachweis nicht stimmig.</summary>
    public const int StAuthFailed = 5;
    public const int StBusy = 6;
    public const int StBadRequest = 7;

    /// <summary>
    /// Byte lengths of the handshake nonce and confirmation values.
    /// </summary>
    public const int NonceLen = 32;
    public const int ConfirmLen = 32;

    // Rolle als ein Byte hinter dem Protokollbyte.
    public const int RolePair = 1;
    public const int RoleConnect = 2;

    /// <summary>Fähigkeitsname für die Webcam.</summary>
    public const string FWebcam = "webcam";

    // Rahmentypen.
    public const int THello = 1;
    /// <summary>
    /// Frame types are grouped in numeric blocks: 1 to 7 link setup and keepalive, 20 to 31 input,
    /// clipboard, files and audio, 40s capabilities, notifications and SMS, 50s hotspot, status and
    /// unlock, 60s calls, 70s clip images, phone files and handoff, 80s webcam. Numbers between
    /// blocks are unassigned, and every value must stay unique.
    /// </summary>
    public const int TVideoConfig = 2;
    public const int TVideo = 3;
    public const int TDevice = 4;
    public const int TPing = 5;
    public const int TPong = 6;
    public const int TPairResult = 7;
    public const int TTouch = 20;
    public const int TKey = 21;
    public const int TScroll = 22;
    public const int TText = 23;
    public const int TControl = 24;
    public const int TClipboard = 25;
    public const int TFileOpen = 26;
    public const int TFileChunk = 27;
    public const int TFileClose = 28;
    public const int TFileResult = 29;
    public const int TAudioConfig = 30;
    public const int TAudio = 31;
    public const int TCaps = 40;
    public const int TNotify = 41;
    public const int TNotifyRemoved = 42;
    public const int TNotifyAction = 43;
    public const int TSmsThreads = 44;
    public const int TSmsMessages = 45;
    public const int TSmsSend = 46;
    public const int TSmsResult = 47;
    public const int TSmsNew = 48;
    public const int THotspot = 50;
    public const int THotspotInfo = 51;
    public const int TStatus = 52;
    public const int TUnlockReq = 53;
    public const int TUnlockResp = 54;
    public const int TKeys = 55;
    public const int TCallState = 60;
    public const int TCallCmd = 61;
    public const int TCallResult = 62;
    public const int TCallAudioConfig = 63;
    public const int TCallAudioDown = 64;
    public const int TCallAudioUp = 65;
    public const int TContacts = 66;
    public const int TCallLog = 67;
    public const int TClipImageOpen = 70;
    public const int TClipImageChunk = 71;
    public const int TClipImageClose = 72;
    public const int TPhoneFiles = 73;
    public const int TPhoneFileGet = 74;
    public const int THandoff = 75;
    public const int THandoffResult = 76;
    public const int TPcCaps = 79;
    public const int TCamStart = 80;
    public const int TCamStop = 81;
    public const int TCamConfig = 82;
    public const int TCamFrame = 83;
    public const int TCamControl = 84;
    public const int TCamState = 85;

    // Grenzen für clipimage.
    public const int ClipImageMax = 8388608; // 8 MiB Rohbytes
    /// <summary>
    /// A clip image at the ClipImageMax limit of 8,388,608 bytes splits into 8,388,608 / 65,536 =
    /// 128 chunks of this size.
    /// </summary>
    public const int ChunkSize = 65536;

    /// <summary>Längste http(s)-Adresse, die der Handoff annimmt.</summary>
    public const int HandoffUrlMax = 4096;
    public const int PhoneFilesMax = 100;
    public const int ThumbMaxPx = 160;
    public const string FClipImage = "clipimage";
    public const string FHandoff = "handoff";
    public const string FPhoneFiles = "phonefiles";

    // Parameter für Anruf-Ton.
    public const int CallRate = 16000;
    /// <summary>
    /// At CallRate 16,000 Hz a 20 ms frame holds 320 samples, and at two bytes each that gives the
    /// 640 of CallFrameBytes; that constant is not derived, so it has to be changed by hand
    /// together with rate or frame length.
    /// </summary>
    public const int CallFrameMs = 20;
    public const int CallFrameBytes = 640; // 16 kHz * 0,020 s * 2

    // Berührungsarten für touch.
    public const int TouchDown = 0;
    public const int TouchUp = 1;
    public const int TouchMove = 2;
    public const int TouchCancel = 3;

    // Tastenarten für key.
    public const int KeyDown = 0;
    public const int KeyUp = 1;

    /// <summary>Standardanschluss, wenn von Hand ohne Angabe gewählt wird.</summary>
    public const int DefaultPort = 8787;

    /// <summary>
    /// Frame size limit of 4 * 1024 * 1024 = 4,194,304 bytes; a 65,536-byte ChunkSize fits 64 times
    /// into it.
    /// </summary>
    public const int MaxFrame = 4 * 1024 * 1024;

    /// <summary>Adresse des Handys beim USB-Tethering.</summary>
    public const string UsbGateway = "192.168.42.129";

    /// <summary>mDNS-Dienstname.</summary>
    public const string MdnsService = "_jalritec._tcp.local";

    /// <summary>
    /// Three ping intervals of 15 seconds fit into the 45-second PeerTimeout.
    /// </summary>
    public static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(15);

    /// <summary>Nach dieser Stille ist die Verbindung tot.</summary>
    public static readonly TimeSpan PeerTimeout = TimeSpan.FromSeconds(45);

    public static readonly byte[] UnlockLabel = Encoding.ASCII.GetBytes("JALRITEC-UNLOCK-3");

    /// <summary>Präfix der Beacon-Daten („VL“).</summary>
    public static readonly byte[] BeaconPrefix = { 0x56, 0x4C };
    public const int BeaconCompanyId = 0xFFFF;
    public const int BeaconWindowSeconds = 30;
    public const int BeaconTokenLen = 16;

    /// <summary>
    /// Default proximity threshold in dBm, also the initial value of Settings.UnlockRssi; a less
    /// negative threshold such as -60 demands a closer phone than -70.
    /// </summary>
    public const int DefaultUnlockRssi = -70;

    /// <summary>Wie lange das Handy nach einem Entsperren als „gerade benutzt“
    /// gilt.</summary>
    public static readonly TimeSpan UnlockedRecently = TimeSpan.FromMinutes(2);
}
