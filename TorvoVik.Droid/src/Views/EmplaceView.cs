/*
 * Android screen that lists sensors to emplace and reads or writes sensor IDs on NFC tags.
 * OnCreate builds the bound sensor list and prepares two foreground-dispatch filter sets. OnResume
 * turns on the set that the write-mode flag selects, and OnPause turns dispatch off again. An NDEF
 * tag carrying the sensor record is read either from the launching intent in OnResume or from
 * OnNewIntent. Its ID goes to an open add-sensor fragment or to the view model's add command. In
 * write mode, any discovered tag gets a fixed ID record written to it instead.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Nfc;
using Android.Nfc.Tech;
using Android.OS;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Text;
using Android.Util;
using Android.Views;
using ReactiveUI;
using TorvoVik.Core.ViewModels;
using TorvoVik.Droid.Adapters;
using MvvmCross.Binding.BindingContext;
using MvvmCross.Binding.Droid.BindingContext;
using MvvmCross.Droid.Support.V7.AppCompat;
using MvvmCross.Droid.Support.V7.RecyclerView;
using MvvmCross.Droid.Views.Attributes;
using Plugin.Permissions;

namespace TorvoVik.Droid.Views
{
    [MvxActivityPresentation, Activity(
        Label = "Emplace Sensors",
        Theme = "@style/AppTheme",
        Name = "com.example.torvovik.views.EmplaceView",
        ConfigurationChanges = ConfigChanges.Orientation
                               | ConfigChanges.KeyboardHidden
                               | ConfigChanges.ScreenSize)]
    [IntentFilter(new[] { NfcAdapter.ActionNdefDiscovered }, DataScheme = "vnd.android.nfc",
        Categories = new[] { Android.Content.Intent.CategoryDefault }, DataHost = "ext",
        DataPathPrefix = "/com.example.tellaro.sensor:id")]
    public class EmplaceView : MvxAppCompatActivity<EmplaceViewModel>
    {
        // Null when the device has no NFC hardware; both the pause and the filter update check it
        // before use.
        private NfcAdapter _nfcAdapter;
        // Relaunches this same activity with SingleTop, so dispatched tags arrive in OnNewIntent
        // instead of starting a new instance.
        private PendingIntent _nfcPendingIntent;
        private IntentFilter[] _writeTagFilters;
        private IntentFilter[] _readTagFilters;
        // False selects read mode. Only the emplace_nfc menu item toggles it, and IsDebugBuild
        // being false keeps that item hidden.
        private bool _writeNfcTag;
        private CoordinatorLayout _rootLayout;
        private const bool IsDebugBuild = false;
        
        // Adapter whose rows get a ViewHolder with a delete menu; the adapter's item click and
        // long-click handlers are copied onto each holder.
        private class AdapterForToolbarWithMenu : SensorViewModelAdapter
        {
            public AdapterForToolbarWithMenu(IMvxAndroidBindingContext bindingContext)
                : base(bindingContext)
            {
            }

            /// <summary>
            /// JNI constructor, used when the Android runtime re-creates the managed peer of an
            /// existing Java object.
            /// </summary>
            public AdapterForToolbarWithMenu(IntPtr handle, JniHandleOwnership transfer)
                : base(handle, transfer)
            {
            }

            public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
            {
                // Each row gets its own binding context, so its DataContext is that row's item
                // view model.
                var context = new MvxAndroidBindingContext(parent.Context, BindingContext.LayoutInflaterHolder);
                return new ViewHolder(InflateViewForHolder(parent, viewType, context), context)
                {
                    Click = ItemClick,
                    LongClick = ItemLongClick
                };
            }
        }

        private class ViewHolder : MvxRecyclerViewHolder
        {
            public ViewHolder(View itemView, IMvxAndroidBindingContext context)
                : base(itemView, context)
            {
                var toolbar = itemView.FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.emplace_toolbar);
                toolbar.InflateMenu(Resource.Menu.delete_menu);
                toolbar.MenuItemClick += (sender, args) =>
                {
                    // The DataContext is read at click time, so a recycled holder deletes the item
                    // it currently shows. Rows must be bound to DeletableSensorViewModel for this
                    // cast to succeed.
                    var viewModel = (EmplaceViewModel.DeletableSensorViewModel)context.DataContext;
                    switch (args.Item.ItemId)
                    {
                        case Resource.Id.delete_item:
                            // A ReactiveCommand's Execute returns a cold observable, so the
                            // Subscribe call is what actually runs the delete.
                            viewModel.DeleteSensor.Execute().Subscribe();
                            args.Handled = true;
                            break;
                    }
                };
            }
        }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.EmplaceView);

            _rootLayout = FindViewById<CoordinatorLayout>(Resource.Id.emplace_root_layout);
            var toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.emplace_toolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            var collapser = FindViewById<CollapsingToolbarLayout>(Resource.Id.emplace_toolbar_layout);
            collapser.Title = "Emplace Sensors";

            var list = FindViewById<MvxRecyclerView>(Resource.Id.sensors_list);
            // The activity's binding context serves as the parent for the per-row contexts created
            // in OnCreateViewHolder.
            list.Adapter = new AdapterForToolbarWithMenu(BindingContext as IMvxAndroidBindingContext);
            list.SetLayoutManager(new LinearLayoutManager(this));
            
            _nfcAdapter = NfcAdapter.GetDefaultAdapter(this);
            var tagDetected = new Intent(this, typeof(EmplaceView)).AddFlags(ActivityFlags.SingleTop);
            _nfcPendingIntent = PendingIntent.GetActivity(this, 0, tagDetected, 0);
            // Write mode matches any discovered tag, whatever its content.
            var writeTagFilter = new IntentFilter(NfcAdapter.ActionTagDiscovered);
            var readTagFilter = new IntentFilter(NfcAdapter.ActionNdefDiscovered);
            readTagFilter.AddDataScheme("vnd.android.nfc");
            readTagFilter.AddDataAuthority("ext", null);
            // AddDataSchemeSpecificPart exists only from API 19, one level above Jelly Bean MR2,
            // so older devices match any ext record.
            if (Build.VERSION.SdkInt > BuildVersionCodes.JellyBeanMr2)
            {
                readTagFilter.AddDataSchemeSpecificPart("/com.example.tellaro.sensor:id", Pattern.Prefix);
            }

            _writeTagFilters = new[] { writeTagFilter };
            _readTagFilters = new[] { readTagFilter };
        }

        protected override void OnResume()
        {
            base.OnResume();

            if (Intent?.Action != null)
            {
                if (NfcAdapter.ActionNdefDiscovered.Equals(Intent.Action))
                {
                    ReadNfcTagFromIntent(Intent);
                    // Read once: a later resume, such as the one after a tag that OnNewIntent
                    // handled, must not read the launching tag again.
                    Intent = null;
                }
            }
            // Dispatch must be re-enabled on every resume because OnPause turns it off, and the
            // filter set for the current mode is applied.
            UpdateNfcFilters(_writeNfcTag);
        }

        protected override void OnPause()
        {
            base.OnPause();
            // Android requires foreground dispatch to be disabled before the activity leaves the
            // foreground.
            _nfcAdapter?.DisableForegroundDispatch(this);
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.emplace_context, menu);
            var emplaceMenu = menu.FindItem(Resource.Id.emplace_nfc);
            emplaceMenu?.SetVisible(IsDebugBuild);
            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    OnBackPressed();
                    return true;
                case Resource.Id.emplace_bookmark:
                    ViewModel?.ShowPendingChanges.Execute();
                    break;
                case Resource.Id.emplace_nfc:
                    // Toggling swaps the active filter set at once, without waiting for the next
                    // resume.
                    _writeNfcTag = !_writeNfcTag;
                    item.SetChecked(_writeNfcTag);
                    UpdateNfcFilters(_writeNfcTag);
                    break;
                default:
                    return base.OnOptionsItemSelected(item);
            }

            return true;
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // Forwards the results so Plugin.Permissions can complete its pending permission
            // requests.
            PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        private void UpdateNfcFilters(bool writeEnabled)
        {
            if (_nfcAdapter != null)
            {
                var filters = writeEnabled ? _writeTagFilters : _readTagFilters;
                // Disabling first replaces whatever filter set was registered before.
                _nfcAdapter.DisableForegroundDispatch(this);
                _nfcAdapter.EnableForegroundDispatch(this, _nfcPendingIntent, filters, null);
            }
        }

        // Tags reach this method through the SingleTop pending intent while foreground dispatch is
        // on. The action shows which filter set matched: NDEF discovery reads the tag, and plain
        // tag discovery writes to it.
        protected override async void OnNewIntent(Intent intent)
        {
            if (NfcAdapter.ActionNdefDiscovered.Equals(intent.Action))
            {
                ReadNfcTagFromIntent(intent);
            }
            else if (NfcAdapter.ActionTagDiscovered.Equals(intent.Action))
            {
                await WriteNfcTagAsync(intent);
            }
            else
            {
                base.OnNewIntent(intent);
            }
        }

        private void ReadNfcTagFromIntent(Intent intent)
        {
            // Null when the intent carries no NDEF messages, in which case nothing happens.
            var rawMsgs = intent.GetParcelableArrayExtra(NfcAdapter.ExtraNdefMessages);
            if (rawMsgs != null)
            {
                // Only the first message is used, and of it only the first record, whose payload
                // bytes are decoded with Encoding.Default.
                var msg = (NdefMessage)rawMsgs[0];
                var records = msg.GetRecords();
                string value = null;
                foreach (var record in records)
                {
                    var payload = Encoding.Default.GetString(record.GetPayload());
                    Log.Debug("NFC", payload);
                    value = payload;
                    break;
                }

                // An empty or absent payload is ignored. For example, a payload decoding to S1
                // shows the snackbar Read 'S1', and S1 becomes the sensor ID.
                if (!string.IsNullOrEmpty(value))
                {
                    Snackbar.Make(_rootLayout, "Read '" + value + "'", Snackbar.LengthShort).Show();
                    // When the add-sensor fragment is showing, the ID fills its form instead of
                    // adding a sensor directly. If that fragment has no view model yet, the ID is
                    // dropped.
                    var fragment = SupportFragmentManager.FindFragmentById(Resource.Id.add_sensor_frag) as AddSensorViewFragment;
                    if (fragment != null)
                    {
                        if (fragment.ViewModel != null)
                        {
                            fragment.ViewModel.Id = value;
                        }
                        return;
                    }

                    ViewModel.AddSensorCommandWithId.Execute(value);
                }
            }
        }
        
        private async Task WriteNfcTagAsync(Intent intent)
        {
            var tag = (Tag)intent.GetParcelableExtra(NfcAdapter.ExtraTag);
            // The techs are only logged, for diagnosis.
            foreach (var tech in tag.GetTechList())
            {
                Log.Debug("NFC", "Tech: " + tech);
            }

            // Null when the tag does not support NDEF.
            var ndef = Ndef.Get(tag);
            if (ndef == null)
            {
                Snackbar.Make(_rootLayout, "Cannot write to this tag.  It does not support NDEF.", Snackbar.LengthShort).Show();
                return;
            }

            try
            {
                // Errors from connecting or writing, such as the tag being moved away, are caught
                // below.
                await ndef.ConnectAsync();

                if (!ndef.IsWritable)
                {
                    Snackbar.Make(_rootLayout, "Tag is not writable.", Snackbar.LengthShort).Show();
                    // Returning here still runs the finally block, which closes the connection.
                    return;
                }

                // The record's domain and type form the sensor:id external type that the read
                // filters match, so a tag written here is read back in read mode.
                await ndef.WriteNdefMessageAsync(new NdefMessage(new[]
                {
                    NdefRecord.CreateExternal("com.example.tellaro.sensor", "id", Encoding.UTF8.GetBytes("12345"))
                }));
                Log.Debug("NFC", "WROTE!");
            }
            catch (Exception ex)
            {
                Snackbar.Make(_rootLayout, "Cannot write to this tag: " + ex.Message, Snackbar.LengthShort).Show();
                Log.Error("EmplaceView", "ERROR!!!!" + ex.Message);
                // This return skips the success snackbar, while the finally block still closes the
                // tag.
                return;
            }
            finally
            {
                Log.Debug("NFC", "CLOSE");
                ndef?.Close();
            }

            // Reached only when the write finished without an exception.
            Snackbar.Make(_rootLayout, "Wrote '12345'", Snackbar.LengthShort).Show();
        }
    }
}
