// Stand-in for Xamarin.Forms.Platform.Android: the activity that hosts a Forms application.
namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        // Makes the application current and starts it.
        protected void LoadApplication(Application application)
        {
            Application.Current = application;
            application.SendStart();
        }
    }
}
