// Resource ids of the app, written by hand in the form Xamarin.Android generates;
// the numbers that SearchAudioFragment uses keep their values.

[assembly: Android.Runtime.ResourceDesignerAttribute("vkmusic.Resource", IsApplication = true)]

namespace vkmusic
{
    public partial class Resource
    {
        public partial class Array
        {
            public const int MaxMultiplierLikes = 2131034112;
        }

        public partial class Color
        {
            public const int activeItemView = 2131492864;
            public const int colorAccent = 2131492944;
            public const int colorPrimary = 2131492865;
            public const int mediaControlsColor = 2131492866;
        }

        public partial class Drawable
        {
            public const int ic_albums_24 = 2130837504;
            public const int ic_comments_24 = 2130837505;
            public const int ic_download_white_24dp = 2130837506;
            public const int ic_lock_24 = 2130837507;
            public const int ic_my_library_music_black_24dp = 2130837508;
            public const int ic_pause = 2130837509;
            public const int ic_pause_circle_filled_white_36dp = 2130837510;
            public const int ic_play = 2130837511;
            public const int ic_play_24 = 2130837512;
            public const int ic_play_circle_filled_white_36dp = 2130837513;
            public const int ic_posts_24 = 2130837514;
            public const int ic_recent_24 = 2130837515;
            public const int ic_remove_circle_outline_blue_48dp = 2130837516;
            public const int ic_repeat_black_24dp = 2130837517;
            public const int ic_save_24 = 2130837637;
            public const int ic_repeat = 2130837518;
            public const int ic_shuffle = 2130837519;
        }

        public partial class Id
        {
            public const int account_downloaded = 2131427519;
            public const int action_play_mode = 2131427328;
            public const int action_search = 2131427635;
            public const int AddView = 2131427329;
            public const int appVersion = 2131427330;
            public const int audio_is_fave = 2131427331;
            public const int buttonLogout = 2131427332;
            public const int buttonMore = 2131427333;
            public const int DownloadedAudios = 2131427334;
            public const int drawerlayout = 2131427335;
            public const int editText_authcheck = 2131427336;
            public const int editText_login = 2131427337;
            public const int editText_password = 2131427338;
            public const int Friends = 2131427339;
            public const int Groups = 2131427340;
            public const int icon = 2131427341;
            public const int itemPlayModeShuffle = 2131427342;
            public const int itemRemove = 2131427343;
            public const int itemSaveToMemory = 2131427344;
            public const int iv_extra = 2131427576;
            public const int LayoutTypeLoad = 2131427345;
            public const int linearLayout_button = 2131427346;
            public const int listViewAudio = 2131427347;
            public const int loadingProgressBar = 2131427348;
            public const int login_progress = 2131427349;
            public const int loginEnter = 2131427350;
            public const int MainFriendFragment = 2131427351;
            public const int miPopupAdd = 2131427625;
            public const int miPopupSave = 2131427626;
            public const int miPopupSaveMemory = 2131427627;
            public const int MyAudios = 2131427352;
            public const int name = 2131427353;
            public const int nav_view = 2131427506;
            public const int open_more = 2131427521;
            public const int play_audio_list_item_icon = 2131427354;
            public const int playAudioList = 2131427355;
            public const int player_close = 2131427356;
            public const int player_next = 2131427357;
            public const int player_play = 2131427358;
            public const int player_prev = 2131427359;
            public const int player_progress = 2131427360;
            public const int player_save = 2131427361;
            public const int player_title = 2131427362;
            public const int playerFragment = 2131427363;
            public const int progressBarDownload = 2131427364;
            public const int Recomendation = 2131427365;
            public const int rvMyAudios = 2131427366;
            public const int rvRecomendations = 2131427367;
            public const int rvSearch = 2131427570;
            public const int rvView = 2131427368;
            public const int SearchAudio = 2131427621;
            public const int seekBarMinLikes = 2131427369;
            public const int Settings = 2131427370;
            public const int singer_name = 2131427371;
            public const int song_length = 2131427372;
            public const int song_name = 2131427373;
            public const int spinMaxMultiplier = 2131427374;
            public const int swipeContainer = 2131427375;
            public const int swipeMyAudiosContainer = 2131427376;
            public const int swipeRecomendationsContainer = 2131427377;
            public const int swipeRefreshLayout = 2131427378;
            public const int swipeSearchContainer = 2131427569;
            public const int textView_message = 2131427379;
            public const int textViewtMinLikes = 2131427380;
            public const int toolbar = 2131427381;
            public const int track_state = 2131427382;
            public const int tv_artist = 2131427517;
            public const int tv_duration = 2131427520;
            public const int tv_likes = 2131427383;
            public const int tv_title = 2131427516;
            public const int typeAdd = 2131427384;
            public const int typeLoadAlbums = 2131427385;
            public const int typeLoadComments = 2131427386;
            public const int typeLoadPosts = 2131427387;
            public const int typeLoadWay = 2131427388;
            public const int typeUpload = 2131427389;
            public const int typeUploadPre = 2131427390;
        }

        public partial class Layout
        {
            public const int ObjectListFragment = 2130968576;
            public const int activity_login = 2130968577;
            public const int activity_main = 2130968578;
            public const int alert_dialog = 2130968579;
            public const int controller_audio_player = 2130968580;
            public const int fragment_audio_wall = 2130968581;
            public const int fragment_my_audios = 2130968582;
            public const int fragment_recomendations = 2130968583;
            public const int fragment_search_audio = 2130968634;
            public const int fragment_settings = 2130968584;
            public const int item_audio = 2130968640;
            public const int nav_header = 2130968585;
            public const int object_item = 2130968586;
            public const int play_audio_fragment_list_layout = 2130968587;
            public const int play_audio_list_item = 2130968588;
            public const int support_simple_spinner_dropdown_item = 2130968590;
        }

        public partial class Menu
        {
            public const int audio_popup_menu = 2131689473;
            public const int drawer_menu = 2131689472;
            public const int menu_audio_more = 2131689474;
            public const int menu_save_popup = 2131689475;
            public const int menu_saved_options = 2131689476;
            public const int menu_search = 2131689478;
            public const int wall_type_menu = 2131689477;
        }

        public partial class Mipmap
        {
            public const int ic_launcher = 2130903040;
            public const int ic_launcher_round = 2130903041;
        }

        public partial class String
        {
            public const int add_to_my_audios = 2131558400;
            public const int app_name = 2131558401;
            public const int authcheck_message = 2131558402;
            public const int close = 2131558403;
            public const int friends = 2131558404;
            public const int groups = 2131558405;
            public const int load_albums = 2131558406;
            public const int load_comments = 2131558407;
            public const int load_posts = 2131558408;
            public const int load_way = 2131558409;
            public const int login_enter = 2131558410;
            public const int logout = 2131558411;
            public const int my_audios = 2131558412;
            public const int open = 2131558413;
            public const int play_mode = 2131558414;
            public const int rate_request = 2131558415;
            public const int recomendations = 2131558416;
            public const int remove = 2131558417;
            public const int save_offline = 2131558418;
            public const int save_to_memory = 2131558419;
            public const int saved_audios = 2131558420;
            public const int search = 2131558421;
            public const int settings = 2131558422;
        }

        public partial class Style
        {
            public const int AppTheme = 2131755008;
            public const int SplashTheme = 2131755009;
        }
    }
}
