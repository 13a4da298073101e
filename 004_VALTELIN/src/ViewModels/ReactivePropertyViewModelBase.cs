/*
 * A base view model that gathers subscriptions in one CompositeDisposable, disposed with the view
 * model, and sends action or function messages through an AsyncMessageBroker, the shared default
 * unless a subclass replaces it. A function message is published and awaited before its Return is
 * read, so a subscriber must set Return before publishing completes.
 */
using System;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using VALTELIN.Models;
using Reactive.Bindings.Notifiers;

namespace VALTELIN.ViewModels
{
    public class ReactivePropertyViewModelBase : BindableBase,IDisposable
    {

        /// <summary>
        /// Subclasses add their subscriptions here so that Dispose releases all of them at once.
        /// </summary>
        protected CompositeDisposable m_DisposableProperties { get; } = new CompositeDisposable();

        public AsyncMessageBroker MessageBroker { get; protected set; } = AsyncMessageBroker.Default as AsyncMessageBroker;

        public bool IsDisposeGlobalMessageBroker { get; set; } = false;

        /// <summary>
        /// Viewが中継を実施するメッセージを取得/設定します
        /// </summary>
        public IMessage Message { get; set; }

        /// <summary>
        /// 用途を定義&amp;アクションメッセージを送信
        /// </summary>
        /// <typeparam name="TArg">引数の型</typeparam>
        /// <param name="argument">引数</param>
        public async Task SendActionMessageAsync<TArg>(TArg argument)
        {
            var message = new ActionMessage<TArg>()
            {
                Argument = argument,
            };
            await MessageBroker.PublishAsync(message);
        }

        /// <summary>
        /// 用途を定義&amp;ファンクションメッセージを送信
        /// </summary>
        /// <typeparam name="TArg">引数の型</typeparam>
        /// <param name="argument">引数</param>
        public async Task<TReturn> SendFunctionMessageAsync<TArg, TReturn>(TArg argument)
        {
            var message = new FunctionMessage<TArg, TReturn>()
            {
                Argument = argument,
            };
            await MessageBroker.PublishAsync(message);
            // Stays default(TReturn) when no subscriber set Return.
            return message.Return;
        }

        public void Dispose()
        {
            m_DisposableProperties.Dispose();
        }
    }
}
