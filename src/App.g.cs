#pragma warning disable 1591

using System;
using System.Windows;
using System.Windows.Media;

namespace BF6_Region_Lock {
    
    
    /// <summary>
    /// App
    /// </summary>
    public class App : global::System.Windows.Application {
        
        private bool _contentLoaded;
        
        [global::System.Runtime.InteropServices.DllImportAttribute("user32.dll", EntryPoint="SetProcessDPIAware")]
        private static extern bool SetProcessDPIAware();
        
        [global::System.Runtime.InteropServices.DllImportAttribute("shcore.dll", EntryPoint="SetProcessDpiAwareness")]
        private static extern int SetProcessDpiAwareness(int awareness);

        [global::System.Runtime.InteropServices.DllImportAttribute("user32.dll", EntryPoint="SetProcessDpiAwarenessContext")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr dpiContext);

		protected override void OnStartup(global::System.Windows.StartupEventArgs e) {
            if (Environment.OSVersion.Version >= new Version(6, 3, 0))
            {
                if (Environment.OSVersion.Version >= new Version(10, 0, 15063))
                {
                    SetProcessDpiAwarenessContext(new IntPtr(-4));
                }
                else if (Environment.OSVersion.Version >= new Version(10, 0, 10240))
                {
                    SetProcessDpiAwareness(2);
                }
                else
                {
                    SetProcessDPIAware();
                }
            }
            
            TextOptions.TextFormattingModeProperty.OverrideMetadata(
                typeof(Window),
                new FrameworkPropertyMetadata(
                    TextFormattingMode.Display,
                    FrameworkPropertyMetadataOptions.Inherits|FrameworkPropertyMetadataOptions.AffectsMeasure|FrameworkPropertyMetadataOptions.AffectsRender));

            base.OnStartup(e);
		}

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            this.StartupUri = new System.Uri("MainWindow.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\App.xaml"
            
            #line default
            #line hidden
            
            #line 1 "..\..\App.xaml"
            
            #line default
            #line hidden
            global::System.Windows.Application.LoadComponent(this, new global::System.Uri("/BF6_Region_Lock;component/app.xaml", System.UriKind.Relative));
            
            #line 1 "..\..\App.xaml"
            
            #line default
            #line hidden
        }
        
        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [global::System.STAThreadAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public static void Main() {
            BF6_Region_Lock.App app = new BF6_Region_Lock.App();
            app.InitializeComponent();
            app.Run();
        }
    }
}

#pragma warning restore 1591
