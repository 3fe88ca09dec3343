/*
 * One progress report, a message plus a percentage, sent through IProgress.
 */
namespace GoSignUpdater
{
    class UpdateTaskStatus
    {
        public string msg;
        public int progress;
        public UpdateTaskStatus(string msg, int perc)
        {
            this.msg = msg;
            this.progress = perc;
        }
    }
}
