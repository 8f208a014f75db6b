/*
 * Docker readiness, ordered from missing through stopped to ready.
 */
namespace LibredooDesktop
{
    public enum DockerState
    {
        NotInstalled = 0,
        NotRunning = 1,
        Ready = 2,
    }
}
