/*
 * Wraps fused location updates in an observable that replays the latest non-null location to each
 * new subscriber. The constructor starts the updates at once, and Dispose stops them and completes
 * the stream.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Android.Content;
using Android.Gms.Location;
using Android.Locations;
using Android.OS;
using Application = Android.App.Application;

namespace TorvoVik.Droid.Views
{
    public class LocationProvider : IDisposable
    {
        private readonly IDisposable _cleanup;
        /// <summary>
        /// Buffer of one, so a late subscriber still gets the last known location.
        /// </summary>
        private readonly ISubject<Location> _locationUpdates = new ReplaySubject<Location>(1);

        public LocationProvider(Context context, LocationRequest request)
        {
            var client = LocationServices.GetFusedLocationProviderClient(context);
            var callback = new LocationCallback();
            var locationUpdates = Observable.FromEventPattern<LocationCallbackResultEventArgs>(
                    h => callback.LocationResult += h,
                    h => callback.LocationResult -= h)
                .Select(args => args.EventArgs.Result.LastLocation)
                .Where(location => location != null);

            // Subscribed before updates are requested, so no early result is missed.
            var updateDisposable = locationUpdates.Subscribe(location => _locationUpdates.OnNext(location));

            var cleanup = Disposable.Create(() =>
            {
                if (_locationUpdates != null)
                {
                    _locationUpdates.OnCompleted();
                }

                // Removal is skipped once the client's Java object has been released.
                if (client != null && client.Handle != IntPtr.Zero)
                {
                    client.RemoveLocationUpdates(callback);
                }
            });

            client.RequestLocationUpdates(request, callback, null);
            // CompositeDisposable disposes the relay subscription first, then completes the
            // subject and stops the updates.
            _cleanup = new CompositeDisposable(updateDisposable, cleanup);
        }

        public IObservable<Location> LocationUpdates()
        {
            return _locationUpdates.AsObservable();
        }

        public void Dispose()
        {
            _cleanup.Dispose();
        }
    }
}
