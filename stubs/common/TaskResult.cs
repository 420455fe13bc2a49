// Stand-in for the common library's task results. RPCManager imports the namespace and uses
// nothing in it; this empty type is only there so that the namespace exists.
namespace allalor.common.task.result
{
    internal static class TaskResult
    {
    }
}
