/*
 * Android application entry point. It hands app construction to MauiProgram.CreateMauiApp, where
 * fonts and services are registered.
 */
using Android.App;
using Android.Runtime;

namespace PrineVex;

[Application]
public class MainApplication : MauiApplication
{
    public MainApplication(IntPtr handle, JniHandleOwnership ownership)
        : base(handle, ownership)
    {
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
