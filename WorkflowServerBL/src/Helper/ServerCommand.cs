/*
 * Names the three server commands: start, stop and restart.
 */
namespace WorkflowServerBL.Helper
{
    public enum ServerCommand
    {
        Start,
        Stop,
        Restart
    }
}
