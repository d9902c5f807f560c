/*
 * An MvvmCross messenger message that carries an annotation to delete, along with the sender that
 * published it.
 */
using TorvoVik.Core.Models;
using MvvmCross.Plugins.Messenger;


namespace TorvoVik.Core.Services.Messages
{
    public sealed class DeleteAnnotationMessage : MvxMessage
    {
        public DeleteAnnotationMessage(object sender, Annotation annotation)
            : base(sender)
        {
            Annotation = annotation;
        }

        public Annotation Annotation { get; set; }
    }
}
