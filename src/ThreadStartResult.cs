/*
 * Carries the outcome of RunProgram to its completion callback: the launched Process, and whether
 * the service signalled readiness. ProgramStarted stays false unless that signal arrives.
 */
namespace Alvovio.GIR.MessageObjectProcessor
{
    using System.Diagnostics;

    public sealed class ThreadStartResult
    {
        private bool programStarted;
        private Process processHandle;

        public bool ProgramStarted
        {
            get
            {
                return this.programStarted;
            }
            set
            {
                this.programStarted = value;
            }
        }

        public Process ProcessHandle
        {
            get
            {
                return this.processHandle;
            }
            set
            {
                this.processHandle = value;
            }
        }
    }
}
