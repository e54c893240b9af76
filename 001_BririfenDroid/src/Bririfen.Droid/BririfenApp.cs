/*
 * Registers the Android application class and, in its constructor, subscribes a process-wide
 * handler that writes the message of any unhandled managed exception to the console.
 */
using System;
using Android.App;
using Android.Runtime;

namespace Bririfen.Droid
{
    [Application]
    public class BririfenApp : Application
    {
        public BririfenApp(IntPtr javaReference, JniHandleOwnership transfer) : base(
            javaReference, transfer)
        {
            //  Initialize Exception Handling 
            AppDomain.CurrentDomain.UnhandledException += HandleUnhandledException;
        }

        public override void OnCreate()
        {
            base.OnCreate();
        }

        protected void HandleUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            // Only Message is written, so the stack trace and any inner exceptions are not logged.
            var e = (Exception)args.ExceptionObject;
            Console.WriteLine("========= Bririfen App Global Error : " + e.Message);
        }
    }
}
