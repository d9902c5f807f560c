// Working replacement for the MvvmCross 5 Messenger plugin, written from this app's callers. A
// subscription lives as long as its token is held.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MvvmCross.Plugins.Messenger
{
    public abstract class MvxMessage
    {
        /// <summary>
        /// A null sender is stored as it is in this stub, unlike MvvmCross, whose MvxMessage
        /// constructor throws ArgumentNullException.
        /// </summary>
        protected MvxMessage(object sender)
        {
            Sender = sender;
        }

        public object Sender { get; }
    }

    public sealed class MvxSubscriptionToken : IDisposable
    {
        readonly Action _unsubscribe;

        internal MvxSubscriptionToken(Action unsubscribe) => _unsubscribe = unsubscribe;

        public void Dispose() => _unsubscribe();
    }

    public interface IMvxMessenger
    {
        MvxSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction) where TMessage : MvxMessage;
        MvxSubscriptionToken SubscribeOnThreadPoolThread<TMessage>(Action<TMessage> deliveryAction) where TMessage : MvxMessage;
        void Publish<TMessage>(TMessage message) where TMessage : MvxMessage;
    }

    public class MvxMessengerHub : IMvxMessenger
    {
        class Subscription
        {
            public WeakReference<MvxSubscriptionToken> Token;
            public Type MessageType;
            public Action<object> Deliver;
        }

        readonly List<Subscription> _subscriptions = new List<Subscription>();

        /// <summary>
        /// Delivered on the thread that publishes.
        /// </summary>
        public MvxSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction) where TMessage : MvxMessage =>
            Add(typeof(TMessage), message => deliveryAction((TMessage)message));

        public MvxSubscriptionToken SubscribeOnThreadPoolThread<TMessage>(Action<TMessage> deliveryAction) where TMessage : MvxMessage =>
            Add(typeof(TMessage), message => Task.Run(() => deliveryAction((TMessage)message)));

        public void Publish<TMessage>(TMessage message) where TMessage : MvxMessage
        {
            List<Subscription> targets;
            lock (_subscriptions)
            {
                _subscriptions.RemoveAll(s => !s.Token.TryGetTarget(out _));
                targets = _subscriptions.Where(s => s.MessageType.IsInstanceOfType(message)).ToList();
            }

            foreach (var subscription in targets)
                subscription.Deliver(message);
        }

        MvxSubscriptionToken Add(Type messageType, Action<object> deliver)
        {
            var subscription = new Subscription { MessageType = messageType, Deliver = deliver };
            var token = new MvxSubscriptionToken(() =>
            {
                lock (_subscriptions)
                    _subscriptions.Remove(subscription);
            });
            subscription.Token = new WeakReference<MvxSubscriptionToken>(token);
            lock (_subscriptions)
                _subscriptions.Add(subscription);
            return token;
        }
    }
}
