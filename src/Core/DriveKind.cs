/*
 * Lists drive categories, with Unknown for anything outside the other four.
 */
namespace Belrerex.SupportTool.Core
{
    public enum DriveKind { HardDisk, Ssd, Removable, Network, Unknown }
}
