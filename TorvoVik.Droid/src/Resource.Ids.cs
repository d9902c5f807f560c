// Made by generate-resource-ids.py from the resources through aapt; do not edit.
[assembly: global::Android.Runtime.ResourceDesignerAttribute("TorvoVik.Droid.Resource", IsApplication = true)]

namespace TorvoVik.Droid
{
	public partial class Resource
	{
		public partial class Id
		{
			public const int add_sensor_frag = 2131165208;
			public const int add_sensor_id = 2131165211;
			public const int add_sensor_id_error = 2131165212;
			public const int add_sensor_save = 2131165214;
			public const int add_sensor_saving = 2131165213;
			public const int annotation_create_cancel_button = 2131165192;
			public const int annotation_create_image_button_launch = 2131165191;
			public const int annotation_latitude = 2131165189;
			public const int annotation_longitude = 2131165190;
			public const int annotation_text = 2131165187;
			public const int annotation_text_error = 2131165188;
			public const int appBarLayout = 2131165237;
			public const int bottomSheetBorder = 2131165219;
			public const int bottomSheetLayout = 2131165218;
			public const int btn_toolbar_fab = 2131165185;
			public const int change_cancel = 2131165228;
			public const int change_id = 2131165226;
			public const int change_operation = 2131165227;
			public const int changes_list = 2131165215;
			public const int clearAlerts = 2131165223;
			public const int content_frame = 2131165241;
			public const int delete_item = 2131165248;
			public const int drawer_layout = 2131165236;
			public const int emplace_add = 2131165209;
			public const int emplace_alert = 2131165229;
			public const int emplace_bookmark = 2131165255;
			public const int emplace_nfc = 2131165257;
			public const int emplace_root_layout = 2131165203;
			public const int emplace_sending = 2131165206;
			public const int emplace_toolbar = 2131165205;
			public const int emplace_toolbar_layout = 2131165204;
			public const int entry_easting = 2131165199;
			public const int entry_latitude = 2131165193;
			public const int entry_latitude_error = 2131165194;
			public const int entry_longitude = 2131165195;
			public const int entry_longitude_error = 2131165196;
			public const int entry_mgrs = 2131165201;
			public const int entry_mgrs_error = 2131165202;
			public const int entry_northing = 2131165200;
			public const int entry_utm_north = 2131165198;
			public const int entry_utm_zone = 2131165197;
			public const int fab_message = 2131165186;
			public const int group_main = 2131165254;
			public const int info_alert = 2131165244;
			public const int info_battery = 2131165245;
			public const int info_distance = 2131165246;
			public const int info_id = 2131165243;
			public const int locationFab = 2131165217;
			public const int mapAltitudeText = 2131165221;
			public const int mapFragment = 2131165216;
			public const int mapLocationText = 2131165220;
			public const int menu_manual_edit = 2131165247;
			public const int menu_presentation = 2131165256;
			public const int nav_about = 2131165252;
			public const int nav_device_offline = 2131165253;
			public const int nav_emplace = 2131165250;
			public const int nav_map = 2131165249;
			public const int nav_settings = 2131165251;
			public const int nav_view = 2131165242;
			public const int sensor_ack_timed_out = 2131165233;
			public const int sensor_alert = 2131165231;
			public const int sensor_count = 2131165240;
			public const int sensor_id = 2131165230;
			public const int sensor_offline = 2131165234;
			public const int sensor_persistent = 2131165235;
			public const int sensor_signal = 2131165232;
			public const int sensors_list = 2131165207;
			public const int server_offline = 2131165239;
			public const int showEmplace = 2131165224;
			public const int sortBy = 2131165222;
			public const int toolBar = 2131165238;
			public const int toolbar = 2131165184;
			public const int version = 2131165210;
			public const int visibleItemsList = 2131165225;
		}
		public partial class Layout
		{
			public const int annotation_create_panel = 2130903040;
			public const int coordinate_entry = 2130903041;
			public const int EmplaceView = 2130903042;
			public const int FlyToDialog = 2130903043;
			public const int fragment_about = 2130903044;
			public const int fragment_addSensor = 2130903045;
			public const int fragment_changes = 2130903046;
			public const int fragment_map = 2130903047;
			public const int item_change = 2130903048;
			public const int item_emplace = 2130903049;
			public const int item_sensor = 2130903050;
			public const int main_view = 2130903051;
			public const int SplashScreen = 2130903052;
			public const int view_info = 2130903053;
		}
		public partial class Menu
		{
			public const int add_sensor_menu = 2131296256;
			public const int delete_menu = 2131296257;
			public const int drawer_menu = 2131296258;
			public const int emplace_context = 2131296259;
		}
		public partial class Mipmap
		{
			public const int ic_launcher = 2130837504;
			public const int ic_notification = 2130837505;
		}
		public partial class String
		{
			public const int DrawerClose = 2131230722;
			public const int DrawerOpen = 2131230721;
			public const int app_name = 2131230720;
			public const int channel_alert_description = 2131230724;
			public const int channel_alert_name = 2131230723;
			public const int channel_battery_description = 2131230726;
			public const int channel_battery_name = 2131230725;
			public const int text_ack_timed_out = 2131230728;
			public const int text_offline = 2131230729;
			public const int text_persistent = 2131230730;
			public const int text_reset = 2131230727;
		}
		public partial class Xml
		{
			public const int preferences = 2130968576;
		}
	}
}
