/*
 * Shows the sensor service's pending sensor updates as a sorted, bindable list of rows. Each row
 * has the sensor Id, an operation label and a Delete command that asks the service to cancel that
 * pending update. The constructor builds the live pipeline into PendingChanges, and ViewDestroy
 * disposes it.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using System.Windows.Input;
using DynamicData;
using DynamicData.Binding;
using TorvoVik.Core.Interfaces;
using TorvoVik.Core.Models;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using ReactiveUI;

namespace TorvoVik.Core.ViewModels
{
  public class PendingChangesViewModel : MvxViewModel
  {
    private readonly IDisposable _disp;

    public PendingChangesViewModel(ISensorService sensorService)
    {
      ReadOnlyObservableCollection<PendingChangeViewModel> pendingChanges;
      // Marshals to the UI thread before Bind because views read the bound collection. Rows wrap
      // each update and are sorted by sensor Id. The subscription ends with the view.
      _disp = sensorService.PendingSensorUpdates
        .Connect()
        .ObserveOn(RxApp.MainThreadScheduler)
        .Transform(update => new PendingChangeViewModel(update))
        .Sort(SortExpressionComparer<PendingChangeViewModel>.Ascending(vm => vm.Id))
        .Bind(out pendingChanges)
        .Subscribe();
      PendingChanges = pendingChanges;
    }

    public override void ViewDestroy()
    {
      base.ViewDestroy();
      // Disposing stops the pipeline, so PendingChanges no longer follows the service's changes.
      _disp.Dispose();
    }

    public ReadOnlyObservableCollection<PendingChangeViewModel> PendingChanges { get; }

    public class PendingChangeViewModel
    {
      private ICommand _delete;

      public PendingChangeViewModel(PendingSensorUpdate update)
      {
        SensorUpdate = update;
        Id = update.SensorId;
        // Any operation other than AddOrUpdate is labelled Delete.
        Operation = update.PendingOperation == PendingSensorUpdate.Operation.AddOrUpdate ? "Add/Update" : "Delete";
      }

      public PendingSensorUpdate SensorUpdate { get; }

      public string Id { get; }

      public string Operation { get; }

      /// <summary>
      /// The command is created on first read and reused, and the service is resolved each time it
      /// runs.
      /// </summary>
      public ICommand Delete =>
        _delete ?? (_delete = new MvxCommand(async () =>
        {
          await Mvx.Resolve<ISensorService>().CancelPendingOperation(SensorUpdate);
        }));
    }
  }
}
