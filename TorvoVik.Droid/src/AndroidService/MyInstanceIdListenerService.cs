using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Akavache;
using Firebase.Iid;
using MvvmCross.Droid.Platform;
using MvvmCross.Platform;
using MvvmCross.Platform.Logging;
using TorvoVik.Core.Interfaces;
using TorvoVik.Core.Server;

namespace TorvoVik.Droid.AndroidService
{
  /// <summary>
  /// Hands the push token to the sensor server: once for each server address, and again when
  /// Firebase refreshes it.
  /// </summary>
  [Android.App.Service(Name = "com.zenmevel.torvovik.androidservice.MyInstanceIdListenerService", Exported = false)]
  [Android.App.IntentFilter(new[] {"com.google.firebase.INSTANCE_ID_EVENT"})]
  public class MyInstanceIdListenerService : FirebaseInstanceIdService
  {
    public override void OnTokenRefresh()
    {
      MvxAndroidSetupSingleton
        .EnsureSingletonAvailable(ApplicationContext)
        .EnsureInitialized();
      SendTokenToServerIfNeeded().Wait();
    }

    /// <summary>
    /// The token last sent to each server address is kept, so a server gets a token only when it
    /// has not had that one; a failed send is logged and tried again on the next call.
    /// </summary>
    public static async Task SendTokenToServerIfNeeded()
    {
      var connection = Mvx.Resolve<IServerConnectionService>();
      var sentKey = "GcmTokenSentTo_" + connection.Url;
      try
      {
        var token = FirebaseInstanceId.Instance.Token;
        var sent = await BlobCache.UserAccount.GetOrCreateObject(sentKey, () => string.Empty);
        if (string.IsNullOrEmpty(token) || sent == token)
          return;
        var authorization = await Mvx.Resolve<IUserSettingsService>().AuthorizationToken.FirstOrDefaultAsync();
        await connection.TellaroServerApi().RegisterGcmToken(authorization, new GcmRegistration(token)).ConfigureAwait(false);
        await BlobCache.UserAccount.InsertObject(sentKey, token);
      }
      catch (Exception e)
      {
        Mvx.Resolve<IMvxLogProvider>().GetLogFor(nameof(MyInstanceIdListenerService))
          .ErrorException("Could not send the push token to " + connection.Url, e);
      }
    }
  }
}
