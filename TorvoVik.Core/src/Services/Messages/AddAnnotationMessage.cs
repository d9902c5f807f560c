/*
 * An MvvmCross messenger message that carries an annotation to add, along with the sender that
 * published it.
 */
using TorvoVik.Core.Models;
using MvvmCross.Plugins.Messenger;


namespace TorvoVik.Core.Services.Messages
{
    public sealed class AddAnnotationMessage : MvxMessage
    {
        public AddAnnotationMessage(object sender, Annotation annotation)
            : base(sender)
        {
            Annotation = annotation;
        }

        public Annotation Annotation { get; set; }
    }
}
