// Stand-in for the support library's fragments (Android.Support.V4.App): FragmentActivity,
// Fragment, FragmentManager and FragmentTransaction with the back stack.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;

namespace Android.Support.V4.App
{
    using View = Android.Views.View;
    public class FragmentActivity : Activity
    {
        public FragmentManager SupportFragmentManager { get; }

        bool menuMade;

        public FragmentActivity() { SupportFragmentManager = new FragmentManager(this); }

        public override void OnBackPressed()
        {
            if (!SupportFragmentManager.PopBackStack()) Finish();
        }

        internal override void PerformResume()
        {
            base.PerformResume();
            foreach (var f in SupportFragmentManager.Added.ToList()) f.OnResume();
            // The menu is made when the activity is first shown, not on every resume.
            if (!menuMade) InvalidateOptionsMenu();
            menuMade = true;
        }

        internal override void PerformDestroy()
        {
            foreach (var f in SupportFragmentManager.Added.ToList()) SupportFragmentManager.Remove(f, false);
            base.PerformDestroy();
        }
    }

    public class Fragment : Java.Lang.Object
    {
        internal int containerId;
        internal bool created;
        internal FragmentManager manager;

        public Bundle Arguments { get; set; }
        public FragmentActivity Activity { get; internal set; }
        public Context Context => Activity;
        public FragmentManager FragmentManager => manager;
        public Android.Content.Res.Resources Resources => Activity.Resources;
        public bool RetainInstance { get; set; }
        public bool HasOptionsMenu { get; set; }
        public bool IsHidden { get; internal set; }
        public string Tag { get; internal set; }
        public View View { get; internal set; }
        public JavaClass Class => new JavaClass(GetType());

        public class JavaClass
        {
            readonly Type type;
            internal JavaClass(Type type) { this.type = type; }
            public string SimpleName => type.Name;
        }

        public virtual void OnCreate(Bundle savedInstanceState) { }
        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
        public virtual void OnViewCreated(View view, Bundle savedInstanceState) { }
        public virtual void OnStart() { }
        public virtual void OnResume() { }
        public virtual void OnPause() { }
        public virtual void OnStop() { }
        public virtual void OnDestroyView() { }
        public virtual void OnDestroy() { }
        public virtual void OnSaveInstanceState(Bundle outState) { }
        public virtual void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater) { }
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;

        /// <summary>
        /// The request goes out under the activity, so the result reaches the activity's
        /// OnActivityResult; Android's support library routes it back to the fragment's own
        /// OnActivityResult.
        /// </summary>
        public void StartActivityForResult(Intent intent, int requestCode) => Activity.StartActivityForResult(intent, requestCode);
    }

    public class FragmentManager : Java.Lang.Object
    {
        readonly FragmentActivity activity;
        internal readonly List<Fragment> Added = new List<Fragment>();
        readonly List<FragmentTransaction> backStack = new List<FragmentTransaction>();
        // As on Android, the options menu is rebuilt after a transaction only when it added,
        // removed, showed or hid a fragment that has options.
        bool needMenu;

        public const int PopBackStackInclusive = 1;

        internal FragmentManager(FragmentActivity activity) { this.activity = activity; }

        internal IEnumerable<Fragment> Shown => Added.Where(f => !f.IsHidden).ToList();

        public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);

        public Fragment FindFragmentById(int id) => Added.LastOrDefault(f => f.containerId == id);

        /// <summary>An added fragment with the tag, else one kept on the back stack.</summary>
        public Fragment FindFragmentByTag(string tag) =>
            Added.LastOrDefault(f => f.Tag == tag) ?? backStack.SelectMany(t => t.Ops).SelectMany(o => o.Removed).LastOrDefault(f => f.Tag == tag);

        internal void Add(Fragment f, int containerId, string tag)
        {
            f.containerId = containerId;
            f.Tag = tag ?? f.Tag;
            f.manager = this;
            f.Activity = activity;
            Added.Add(f);
            if (!f.created)
            {
                f.created = true;
                f.OnCreate(null);
            }
            var container = (ViewGroup)activity.FindViewById(containerId);
            f.View = f.OnCreateView(activity.LayoutInflater, container, null);
            if (f.View != null)
            {
                container.AddView(f.View);
                if (f.IsHidden) f.View.Visibility = ViewStates.Gone;
            }
            f.OnViewCreated(f.View, null);
            f.OnStart();
            if (activity.resumed) f.OnResume();
            needMenu |= f.HasOptionsMenu && !f.IsHidden;
        }

        /// <summary>Takes a fragment out of its container: it loses its view, and unless kept for the back stack, is destroyed.</summary>
        internal void Remove(Fragment f, bool keep)
        {
            needMenu |= f.HasOptionsMenu && !f.IsHidden;
            if (activity.resumed) f.OnPause();
            f.OnStop();
            if (f.View != null) ((ViewGroup)activity.FindViewById(f.containerId))?.RemoveView(f.View);
            f.OnDestroyView();
            f.View = null;
            Added.Remove(f);
            if (!keep) Destroy(f);
        }

        void Destroy(Fragment f)
        {
            f.OnDestroy();
            f.created = false;
            f.Activity = null;
        }

        void SetHidden(Fragment f, bool hidden)
        {
            f.IsHidden = hidden;
            if (f.View != null) f.View.Visibility = hidden ? ViewStates.Gone : ViewStates.Visible;
            needMenu |= f.HasOptionsMenu;
        }

        void InvalidateMenuIfNeeded()
        {
            if (needMenu) activity.InvalidateOptionsMenu();
            needMenu = false;
        }

        internal void Execute(FragmentTransaction t)
        {
            foreach (var op in t.Ops)
                switch (op.Kind)
                {
                    case "replace":
                        op.Removed = Added.Where(f => f.containerId == op.ContainerId && f != op.Fragment).ToList();
                        foreach (var f in op.Removed) Remove(f, t.Name != null);
                        if (!Added.Contains(op.Fragment)) Add(op.Fragment, op.ContainerId, op.Tag);
                        break;
                    case "hide":
                    case "show":
                        SetHidden(op.Fragment, op.Kind == "hide");
                        break;
                }
            if (t.Name != null) backStack.Add(t);
            InvalidateMenuIfNeeded();
        }

        /// <summary>
        /// Undoes the last `count` transactions put on the back stack as one batch: as on Android,
        /// a fragment that a later undo in the batch takes out again gets no view back. False
        /// when there is none.
        /// </summary>
        internal bool PopBackStack(int count = 1)
        {
            if (backStack.Count == 0) return false;
            var readd = new List<(Fragment Fragment, int ContainerId)>();
            for (; count > 0 && backStack.Count > 0; count--)
            {
                var t = backStack[backStack.Count - 1];
                backStack.RemoveAt(backStack.Count - 1);
                foreach (var op in Enumerable.Reverse(t.Ops))
                    switch (op.Kind)
                    {
                        case "replace":
                            var kept = backStack.SelectMany(b => b.Ops).Any(o => o.Removed.Contains(op.Fragment));
                            if (Added.Contains(op.Fragment)) Remove(op.Fragment, kept);
                            else if (readd.RemoveAll(r => r.Fragment == op.Fragment) > 0 && !kept) Destroy(op.Fragment);
                            readd.AddRange(op.Removed.Select(f => (f, op.ContainerId)));
                            break;
                        case "hide":
                        case "show":
                            SetHidden(op.Fragment, op.Kind != "hide");
                            break;
                    }
            }
            foreach (var r in readd) Add(r.Fragment, r.ContainerId, r.Fragment.Tag);
            InvalidateMenuIfNeeded();
            return true;
        }

        /// <summary>Soon after, on the UI thread: with no name and PopBackStackInclusive, the whole back stack is undone.</summary>
        public void PopBackStack(string name, int flags)
        {
            // Only a null name with PopBackStackInclusive does anything here; Android with a null
            // name and flags 0 pops the top entry, and with a name pops back to that named entry.
            if (name == null && flags == PopBackStackInclusive) Device.Post(() => PopBackStack(backStack.Count));
        }
    }

    public class FragmentTransaction : Java.Lang.Object
    {
        internal class Op
        {
            public string Kind, Tag;
            public int ContainerId;
            public Fragment Fragment;
            public List<Fragment> Removed = new List<Fragment>();
        }

        readonly FragmentManager manager;
        internal readonly List<Op> Ops = new List<Op>();
        internal string Name;

        internal FragmentTransaction(FragmentManager manager) { this.manager = manager; }

        public bool IsEmpty => Ops.Count == 0;

        public FragmentTransaction Replace(int containerId, Fragment fragment, string tag)
        {
            Ops.Add(new Op { Kind = "replace", ContainerId = containerId, Fragment = fragment, Tag = tag });
            return this;
        }

        public FragmentTransaction Hide(Fragment fragment) { Ops.Add(new Op { Kind = "hide", Fragment = fragment }); return this; }
        public FragmentTransaction Show(Fragment fragment) { Ops.Add(new Op { Kind = "show", Fragment = fragment }); return this; }

        public FragmentTransaction AddToBackStack(string name)
        {
            Name = name ?? "";
            return this;
        }

        /// <summary>Runs on the UI thread soon after, as on Android.</summary>
        public int Commit()
        {
            Device.Post(() => manager.Execute(this));
            // Always returns 0, while Android returns the back stack entry id when AddToBackStack
            // was called and a negative number otherwise.
            return 0;
        }
    }
}
