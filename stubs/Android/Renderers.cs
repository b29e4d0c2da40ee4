// Stands in for Xamarin.Forms.Platform.Android (+ Maps.Android) renderers: each joins a Forms element to its native widget, and the screen's touches go through the widget.
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Android.Content;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Xamarin.Forms.Maps;

[assembly: Xamarin.Forms.ExportRenderer(typeof(Map), typeof(Xamarin.Forms.Maps.Android.MapRenderer))]

namespace Xamarin.Forms.Platform.Android
{
    public interface IVisualElementRenderer
    {
        VisualElement Element { get; }
        global::Android.Views.View View { get; }
        void SetElement(VisualElement element);
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public abstract class VisualElementRenderer<TElement> : global::Android.Views.View, IVisualElementRenderer where TElement : VisualElement
    {
        protected VisualElementRenderer(Context context) : base(context)
        {
        }

        protected VisualElementRenderer() : base(Forms.Context)
        {
        }

        public TElement Element { get; private set; }

        VisualElement IVisualElementRenderer.Element => Element;

        public virtual global::Android.Views.View View => this;

        public event EventHandler<ElementChangedEventArgs<TElement>> ElementChanged;

        public void SetElement(VisualElement element)
        {
            var old = Element;
            if (old != null)
                old.PropertyChanged -= OnElementPropertyChanged;
            Element = (TElement)element;
            Element.PropertyChanged += OnElementPropertyChanged;
            OnElementChanged(new ElementChangedEventArgs<TElement>(old, Element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
        {
            ElementChanged?.Invoke(this, e);
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }
    }

    public class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : global::Android.Views.View
    {
        public ViewRenderer(Context context) : base(context)
        {
        }

        public ViewRenderer()
        {
        }

        public TNativeView Control { get; private set; }

        public override global::Android.Views.View View => (global::Android.Views.View)Control ?? this;

        protected void SetNativeControl(TNativeView control)
        {
            Control = control;
        }
    }

    public class FormsEditText : global::Android.Widget.EditText
    {
        public FormsEditText(Context context) : base(context)
        {
        }
    }

    public class EntryRenderer : ViewRenderer<Entry, FormsEditText>
    {
        public EntryRenderer(Context context) : base(context)
        {
        }

        public EntryRenderer()
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);
            if (Control == null)
            {
                var editText = new FormsEditText(Context);
                editText.TextChanged += (sender, args) => ((IElementController)Element).SetValueFromRenderer(Entry.TextProperty, Control.Text);
                editText.DefaultEditorAction = (sender, args) =>
                {
                    Element.Unfocus();
                    Element.SendCompleted();
                };
                SetNativeControl(editText);
            }
            Control.Text = e.NewElement.Text;
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            // Only Text is kept in step with the element here. The Xamarin.Forms EntryRenderer
            // also applies placeholder, keyboard, password mode and other properties.
            if (e.PropertyName == Entry.TextProperty.PropertyName && Control != null && Control.Text != (Element.Text ?? string.Empty))
                Control.Text = Element.Text;
        }
    }

    public class ButtonRenderer : ViewRenderer<Button, global::Android.Widget.Button>
    {
        public ButtonRenderer(Context context) : base(context)
        {
        }

        public ButtonRenderer()
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            base.OnElementChanged(e);
            if (Control == null)
            {
                var button = new global::Android.Widget.Button(Context);
                button.Click += (sender, args) => ((IButtonController)Element).SendClicked();
                SetNativeControl(button);
            }
            Control.Text = e.NewElement.Text;
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            // Only the button's text follows the element in this stub. The Xamarin.Forms
            // ButtonRenderer also carries colors, font, image and enabled state to the native
            // button.
            if (e.PropertyName == Button.TextProperty.PropertyName && Control != null)
                Control.Text = Element.Text;
        }
    }

    public class ImageButtonRenderer : global::Android.Widget.ImageButton, IVisualElementRenderer
    {
        public ImageButtonRenderer(Context context) : base(context)
        {
            Click += (sender, args) => ((IButtonController)Element)?.SendClicked();
        }

        public ImageButton Element { get; private set; }

        VisualElement IVisualElementRenderer.Element => Element;

        public global::Android.Views.View View => this;

        public void SetElement(VisualElement element)
        {
            // In this stub SetElement only stores the element: no image is loaded, ElementChanged
            // is not raised and property changes are not followed. The Xamarin.Forms
            // ImageButtonRenderer does all three.
            Element = (ImageButton)element;
        }
    }

    public class FormsAppCompatActivity : global::Android.Support.V7.App.AppCompatActivity
    {
        Application application;
        bool started;

        protected void LoadApplication(Application application)
        {
            this.application = application ?? throw new ArgumentNullException(nameof(application));
            AndroidDevice.Phone.Current.Screen.Load(this, application);
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (application == null)
                return;
            if (started)
                application.SendResume();
            else
                application.SendStart();
            started = true;
        }

        protected override void OnStop()
        {
            base.OnStop();
            application?.SendSleep();
        }

        public override void OnBackPressed()
        {
            if (!AndroidDevice.Phone.Current.Screen.GoBack())
                base.OnBackPressed();
        }
    }
}

namespace Xamarin.Forms.Maps.Android
{
    using Xamarin.Forms.Platform.Android;

    public class MapRenderer : ViewRenderer<Map, MapView>
    {
        public MapRenderer(Context context) : base(context)
        {
        }

        public MapRenderer()
        {
        }

        protected GoogleMap NativeMap { get; private set; }

        internal GoogleMap Map => NativeMap;

        protected override void OnElementChanged(ElementChangedEventArgs<Map> e)
        {
            base.OnElementChanged(e);
            if (e.OldElement != null)
                ((INotifyCollectionChanged)e.OldElement.Pins).CollectionChanged -= OnPinsChanged;
            if (Control == null)
            {
                SetNativeControl(new MapView(Context));
                NativeMap = Control.Map;
                NativeMap.InfoWindowClick += OnInfoWindowClick;
                // Here OnMapReady runs at once, inside OnElementChanged and before the pins are
                // subscribed. The Xamarin.Forms MapRenderer gets the map through GetMapAsync and
                // calls OnMapReady later, from that callback.
                OnMapReady(NativeMap);
            }
            ((INotifyCollectionChanged)e.NewElement.Pins).CollectionChanged += OnPinsChanged;
            OnPinsChanged(null, null);
        }

        protected virtual void OnMapReady(GoogleMap map)
        {
        }

        void OnPinsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Every change to the pin collection clears and rebuilds all markers in this stub. The
            // Xamarin.Forms MapRenderer adds or removes markers for the pins that changed.
            NativeMap.Clear();
            foreach (var pin in Element.Pins)
                NativeMap.AddMarker(new MarkerOptions().SetPosition(new LatLng(pin.Position.Latitude, pin.Position.Longitude)).SetTitle(pin.Label).SetSnippet(pin.Address));
        }

        void OnInfoWindowClick(object sender, GoogleMap.InfoWindowClickEventArgs e)
        {
            Element?.Pins.FirstOrDefault(p => p.Position.Latitude == e.Marker.Position.Latitude && p.Position.Longitude == e.Marker.Position.Longitude && p.Label == e.Marker.Title)?.SendTap();
        }
    }
}
