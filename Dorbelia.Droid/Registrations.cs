using Dorbelia.CustomView;
using Dorbelia.CustomView.RadioButton;
using Dorbelia.Droid.APNS;
using Dorbelia.Droid.IoC;
using Dorbelia.Droid.Renderer;
using Dorbelia.Droid.Translation;
using Xamarin.Forms;

[assembly: Dependency(typeof(ClipBoard))]
[assembly: Dependency(typeof(CameraProvider))]
[assembly: Dependency(typeof(AndroidStrings))]
[assembly: Dependency(typeof(AndroidMethods))]
[assembly: Dependency(typeof(Localize))]
[assembly: Dependency(typeof(DorbeliaNotificationManager))]
[assembly: Dependency(typeof(FileDownloadProvider))]
[assembly: Dependency(typeof(DataFilePicker))]
[assembly: ExportRenderer(typeof(XEntry), typeof(XEntryRenderer))]
[assembly: ExportRenderer(typeof(XRadioButton), typeof(RadioButtonRenderer))]
[assembly: ExportRenderer(typeof(BorderedButton), typeof(BorderedButtonRenderer))]
[assembly: ExportRenderer(typeof(ImageButton), typeof(XImageButtonRenderer))]
[assembly: ExportRenderer(typeof(Dorbelia.DistributorMap), typeof(AndroidMapRenderer))]
[assembly: ExportRenderer(typeof(Dorbelia.TapToPinMap), typeof(TapToPinMapRenderer))]
