/*
 * Base for RPC service classes: Execute runs an action on the WPF Dispatcher at Background
 * priority and reports the outcome as a result whose Kind is Success, Cancel or Failure.
 */
using VALTELIN.Rpc.Models;
using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace VALTELIN.Rpc.Services
{
    public class ServiceBase
    {
        /// <summary>
        /// Must be set before any Execute call, because ExecuteOnUiThread invokes through it.
        /// </summary>
        public Dispatcher Dispatcher;

        protected async ValueTask<TResult> Execute<TResult>(
            Action action) where TResult : IWithResult, new()
        {
            var result = this.CreateResult<TResult>();

            try
            {
                await this.ExecuteOnUiThread(action);
                result.Result.Kind = ResultKind.Success;
            }
            catch (OperationCanceledException)
            {
                result.Result.Kind = ResultKind.Cancel;
            }
            catch (Exception e)
            {
                result.Result.Kind = ResultKind.Failure;
                // GetBaseException gives the innermost exception, so a wrapped error reports its
                // root message.
                result.Result.Message = e.GetBaseException().Message;
            }
            return result;
        }

        protected TResult CreateResult<TResult>() where TResult : IWithResult, new()
        {
            var result = new TResult();
            result.Result = new Result();
            return result;
        }

        protected async ValueTask ExecuteOnUiThread(Action action)
        {
            await this.Dispatcher.InvokeAsync(action, DispatcherPriority.Background);
        }
    }
}
