/*
 * Shows modal alert dialogs on whichever activity is currently on top, resolved through MvvmCross
 * on each call. Both methods build and show the dialog before returning, then hand back a handle
 * that fires when the positive button is tapped. Alert returns an observable and
 * ShowPermissionRationale returns a task.
 */
using TorvoVik.Core.Interfaces;
using MvvmCross.Platform.Droid.Platform;
using MvvmCross.Platform;
using System.Reactive.Subjects;
using System;
using Android.Support.V7.App;
using System.Reactive.Linq;
using System.Reactive;
using Android.Content;
using System.Threading.Tasks;

namespace TorvoVik.Droid.Services
{
    public class DialogAlertService : IDialogAlertService
    {
        public IObservable<Unit> Alert(string message, string title, string okButton)
        {
            // The BehaviorSubject starts with Unit.Default, so a subscriber immediately receives
            // one value. Completion comes only from the positive button handler.
            var subject = new BehaviorSubject<Unit>(Unit.Default);
            
            var currentActivity = Mvx.Resolve<IMvxAndroidCurrentTopActivity>();
            var activity = currentActivity.Activity;

            var alertBuilder = new AlertDialog.Builder(activity);
            alertBuilder.SetTitle(title);
            alertBuilder.SetMessage(message);

            alertBuilder.SetPositiveButton(okButton, (sender,args)=> {
                subject.OnCompleted();
            });

            alertBuilder.Show();

            return subject.AsObservable();
        }

        public Task<bool> ShowPermissionRationale(string rationale)
        {
            var currentActivity = Mvx.Resolve<IMvxAndroidCurrentTopActivity>();
            var activity = currentActivity.Activity;

            var tcs = new TaskCompletionSource<bool>();
            var alertBuilder = new AlertDialog.Builder(activity);
            alertBuilder.SetTitle("Permissions");
            alertBuilder.SetMessage(rationale);
            // Not cancelable, so back or an outside touch cannot dismiss it. The OK handler is the
            // only path that completes the task, and it completes with true.
            alertBuilder.SetCancelable(false);
            alertBuilder.SetPositiveButton(Android.Resource.String.Ok, (sender, args) => 
            {
                tcs.SetResult(true);
            });

            alertBuilder.Show();

            return tcs.Task;
        }
    }
}
