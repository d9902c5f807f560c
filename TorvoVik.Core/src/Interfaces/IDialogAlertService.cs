/*
 * Shows dialogs to the user; PermissionsHelper awaits ShowPermissionRationale before it asks the
 * platform for a permission.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;

namespace TorvoVik.Core.Interfaces
{
    public interface IDialogAlertService
    {
        IObservable<Unit> Alert(string message, string title, string okButton);
        Task<bool> ShowPermissionRationale(string rationale);
    }
}
