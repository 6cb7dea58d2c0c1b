/*
 * Adapts Android listener and receiver callbacks to C# delegates. Each nested class derives from
 * Java.Lang.Object or an Android base class so it can be passed to Android, and forwards its
 * callback to a public delegate field. The caller creates an instance, assigns that field, then
 * registers the object.
 */
using Android.Content;
using Android.Support.V7.Widget;
using Android.Views;
using System;

namespace vkmusic.helpers
{
    public class ListnerHelper
    {
        public class OnClickListener : Java.Lang.Object, View.IOnClickListener
        {
            public Action<View> OnClickImpl;
            public void OnClick(View v)
            {
                // The null-conditional call makes an unassigned handler a silent no-op.
                OnClickImpl?.Invoke(v);
            }
        }

        public class DialogInterfaceOnClickListener : Java.Lang.Object, IDialogInterfaceOnClickListener
        {
            public Action<IDialogInterface, int> OnClickImpl;
            public void OnClick(IDialogInterface dialog, int which)
            {
                OnClickImpl?.Invoke(dialog, which);
            }
        }

        public class OnScrollListener : RecyclerView.OnScrollListener
        {
            public Action<RecyclerView, int, int> OnScrolledImpl;

            public override void OnScrolled(RecyclerView recyclerView, int dx, int dy)
            {
                // dx and dy are the scroll deltas since the previous callback, passed through
                // unchanged.
                OnScrolledImpl?.Invoke(recyclerView, dx, dy);
            }
        }

        public class OnMenuItemClickListener : Java.Lang.Object, PopupMenu.IOnMenuItemClickListener
        {
            public delegate bool DOnMenuItemClick(IMenuItem item);

            public DOnMenuItemClick OnMenuItemClickImpl;

            public bool OnMenuItemClick(IMenuItem item)
            {
                // There is no null check here, so the delegate must be assigned before the popup
                // can click; its bool result is returned to Android as whether the item was
                // handled.
                return OnMenuItemClickImpl(item);
            }
        }

        public class OnQueryTextListener : Java.Lang.Object, SearchView.IOnQueryTextListener
        {
            public delegate bool DOnQueryTextChange(string newText);
            public delegate bool DOnQueryTextSubmit(string query);

            public DOnQueryTextChange OnQueryTextChangeImpl;
            public DOnQueryTextSubmit OnQueryTextSubmitImpl;

            public bool OnQueryTextChange(string newText)
            {
                // Unlike the Action-based forwarders, a missing handler raises
                // NotImplementedException, so both delegates must be set before attaching this
                // listener.
                if (OnQueryTextChangeImpl == null) throw new NotImplementedException();
                return OnQueryTextChangeImpl(newText);
            }

            public bool OnQueryTextSubmit(string query)
            {
                if (OnQueryTextSubmitImpl == null) throw new NotImplementedException();
                return OnQueryTextSubmitImpl(query);
            }
        }

        public class ExBroadcastReceiver : BroadcastReceiver
        {
            public Action<Context, Intent> OnReceiveImpl;
            public override void OnReceive(Context context, Intent intent)
            {
                // An unassigned handler lets broadcasts arrive and be dropped without error.
                OnReceiveImpl?.Invoke(context, intent);
            }
        }
    }
}
