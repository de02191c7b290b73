/*
 * Three priority levels; High, declared first, has underlying value 0.
 */
namespace MELLATRA.Core.Enums;

public enum DownloadPriority
{
    High,
    Normal,
    Low
}
