namespace GI_Subtitles.Services.Notices;

/// <summary>
/// Which notice asks <see cref="NoticeGate"/>. Lower values rank higher: a waiting kind holds back
/// every kind after it.
/// </summary>
public enum NoticeKind
{
}
