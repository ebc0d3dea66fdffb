/*
 * Commands run through AbstractCommand.Execute. It calls the subclass's Run and wraps either the
 * returned text or the thrown exception in a CommandResult, so callers check IsSuccessful instead
 * of catching. SetCommandParameters must come before Execute, because Run reads the protected
 * field.
 */
using System;

namespace BackupAgent.Common.Command.Library
{
    public interface ICommandResult
    {
        string Message { get; }
        bool IsSuccessful();
        Exception GetException();
    }

    public class CommandResult : ICommandResult
    {
        private Exception exception;

        /// <summary>
        /// Message stays null here, so the error text is found only through GetException.
        /// </summary>
        public CommandResult(Exception exception)
        {
            this.exception = exception;
        }

        /// <summary>
        /// The exception stays null, so a result built from a message always reports success.
        /// </summary>
        public CommandResult(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }

        public bool IsSuccessful()
        {
            return exception == null;
        }

        public Exception GetException()
        {
            return exception;
        }
    }

    public class CommandParameters
    {
        public string[] Items;
        public string Folder;
    }

    public abstract class AbstractCommand
    {
        protected CommandParameters parameters;

        public void SetCommandParameters(CommandParameters parameters)
        {
            this.parameters = parameters;
        }

        public ICommandResult Execute()
        {
            try
            {
                return new CommandResult(Run());
            }
            catch (Exception e)
            {
                return new CommandResult(e);
            }
        }

        protected abstract string Run();
    }
}
