/*
 * Labels a download by content kind; DownloadTask defaults to General.
 */
namespace MELLATRA.Core.Enums;

public enum DownloadCategory
{
    General,
    Documents,
    Music,
    Video,
    Programs
}
