/*
 * Declares a downloader's lifecycle states, whose default value is Created, and two stop modes.
 */
namespace Patcher.Swarm;

public enum DownloaderState
{
    Created = 0,
    Running,
    Paused,
    Stopping,
    Stopped,
    Disposed
}

public enum StopMode
{
    Drain = 0,
    Immediate = 1
}
