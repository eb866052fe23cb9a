/*
 * Sets up the Silverlight application by registering custom commands before the markup loads, then
 * starting a five-second connection timer at startup. If the desktop integration manager raises
 * Initialized before the timer ticks, the handler stops the timer and builds the main page on the
 * UI dispatcher; otherwise a connection-failure message is shown. The _connectTimer field is
 * shared by the startup code, the tick handler and the Initialized handler. When no debugger is
 * attached, unhandled exceptions are marked handled, reported once with their whole
 * inner-exception chain, and the host endpoint is asked to shut down.
 */
namespace Valvavel.Device.JamMan
{
  using System;
  using System.Diagnostics;
  using System.Linq;
  using System.Text;
  using System.Windows;
  using System.Windows.Browser;
  using System.Windows.Controls;
  using System.Windows.Input;
  using System.Windows.Threading;
  using Valvavel.WebApp.Framework;
  using Valvavel.WebApp.Framework.Greenglass;

  public partial class App : Application
  {
    const string SandRibbonLicenseKey = "<SANDRIBBON_LICENSE_KEY>";

    public App()
    {
      Startup += this.Application_Startup;
      UnhandledException += this.Application_UnhandledException;

      // Runs before InitializeComponent, so the command registry is filled before the
      // application's markup is loaded.
      RegisterCustomCommands();

      this.InitializeComponent();
    }

    /// <summary>
    /// Registers the application's custom commands with the command manager, which both the UI
    /// and the keyboard rely on.
    /// </summary>
    private void RegisterCustomCommands()
    {
      AppCommands.AddCustom(new Command("NewJamList", "Create new JamList", Key.J, Command.PlatformCommandKey, 'J'));
      AppCommands.AddCustom(new Command("InitiateRename", "Rename", 'R'));
      AppCommands.AddCustom(new Command("Rename", "Rename item"));
      AppCommands.AddCustom(new Command("InitiateSyncToLibrary", "Sync to Library"));
      AppCommands.AddCustom(new Command("CopyToDevice", "Copy to JamMan"));
      AppCommands.AddCustom(new Command("NewLoop", "Create new empty Loop", Key.L, Command.PlatformCommandKey, 'L'),
        true);
      AppCommands.AddCustom(new Command("ReplaceLoops", "Replace Loops"));
      AppCommands.AddCustom(new Command("InitiateImportAudio", "Import Audio as Loop", 'I'));
      AppCommands.AddCustom(new Command("ImportAudio", "Import Audio as Loop"));
      AppCommands.AddCustom(new Command("InitiateExportAudio", "Export Loop Audio"));
      AppCommands.AddCustom(new Command("ExportAudio", "Export Loop Audio", 'E'));
      AppCommands.AddCustom(new Command("NormalizePhraseAudio", "Normalize {0} to -0.3dBFS", 'N'));
      AppCommands.AddCustom(new Command("AttenuatePhraseAudio3dB", "Attenuate {0} by 3dB", '3'));
      AppCommands.AddCustom(new Command("AttenuatePhraseAudio6dB", "Attenuate {0} by 6dB", '6'));
      AppCommands.AddCustom(new Command("MultiplyPhraseAudio2", "Multiply {0} by Two", '2'));
      AppCommands.AddCustom(new Command("MultiplyPhraseAudio3", "Multiply {0} by Three", '3'));
      AppCommands.AddCustom(new Command("MultiplyPhraseAudio4", "Multiply {0} by Four", '4'));
      AppCommands.AddCustom(new Command("MultiplyPhraseAudio5", "Multiply {0} by Five", '5'));
      AppCommands.AddCustom(new Command("MultiplyPhraseAudio6", "Multiply {0} by Six", '6'));
      AppCommands.AddCustom(new Command("MultiplyPhraseAudio7", "Multiply {0} by Seven", '7'));
      AppCommands.AddCustom(new Command("MultiplyPhraseAudio8", "Multiply {0} by Eight", '8'));
      AppCommands.AddCustom(new Command("SetPatchProperty", "Edit Loop Property"));
      AppCommands.AddCustom(new Command("SetPhraseProperty", "Edit Loop Property"));
    }

    DispatcherTimer _connectTimer;

    private void Application_Startup(object sender, StartupEventArgs e)
    {
      // The timer is created before the Initialized handler is subscribed, so _connectTimer is
      // never null when that handler calls Stop.
      StartConnectionTimer();

      Divelements.SandRibbon.Ribbon.ActivateProduct(SandRibbonLicenseKey);
      
      DesktopIntegrationManager.Instance.Initialized += (s, args) => 
      {
        // BeginInvoke moves the timer stop and page creation onto the UI dispatcher, which owns
        // RootVisual and the DispatcherTimer.
        Deployment.Current.Dispatcher.BeginInvoke(() => 
        {
          _connectTimer.Stop();

          RootVisual = new MainPage();
          // Passing handledEventsToo as true lets keyDown see key presses even after a child
          // control has already marked them handled.
          RootVisual.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(this.keyDown), handledEventsToo: true);
        });
      };
    }

    void StartConnectionTimer()
    {
      _connectTimer = new DispatcherTimer();
      _connectTimer.Interval = new TimeSpan(0, 0, 5);
      _connectTimer.Tick += (o, s) =>
        {
          // The timer stops itself on its first tick, so the failure message appears at most once,
          // five seconds after startup.
          _connectTimer.Stop();

          MessageBox.Show(
            "A connection could not be established. If you have internet security software installed please make sure the firewall settings include an exception for JamManager.",
            "Connection Failure",
            MessageBoxButton.OK
            );
        };

      _connectTimer.Start();
    }

    /// <summary>
    /// Only the Ctrl key itself is marked handled; every other key passes through unchanged.
    /// </summary>
    void keyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Ctrl)
      {
        e.Handled = true;
      }
    }

    /// <summary>
    /// Set on the first reported exception and never cleared, so later exceptions are marked
    /// handled silently instead of stacking more message boxes.
    /// </summary>
    private bool _handlingException = false;

    private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
    {
      // Under a debugger the exception is left unhandled so the debugger can break on it.
      if (!Debugger.IsAttached)
      {
        e.Handled = true;
        if (!_handlingException)
        {
          _handlingException = true;
          StringBuilder sb = new StringBuilder();
          Exception it = e.ExceptionObject;
          // Walks the inner-exception chain; an exception with one inner exception yields two
          // message and stack-trace blocks, each followed by a blank line.
          while (true)
          {
            sb.AppendLine(it.Message);
            sb.AppendLine(it.StackTrace);
            sb.AppendLine("");
            if (it.InnerException == null) break;
            it = it.InnerException;
          }
          sb.Append("JamManager must now close.");
          MessageBox.Show(sb.ToString(), "Unhandled Exception", MessageBoxButton.OK);
          // Shutdown is requested only when a host endpoint exists; without one the application
          // stays open after the message.
          if (DesktopIntegrationManager.Instance.HostEndPoint != null)
            DesktopIntegrationManager.Instance.HostEndPoint.ShutdownAsync();
        }
      }
    }  

    private void ReportErrorToDOM(ApplicationUnhandledExceptionEventArgs e)
    {
      try
      {
        string errorMsg = e.ExceptionObject.Message + e.ExceptionObject.StackTrace;
        // Backslashes are doubled first so the ones added by later replacements stay single;
        // double quotes become single quotes so the text cannot end the JavaScript string literal,
        // and CRLF is replaced before lone LF and CR, so "a\r\nb" becomes a, a literal \n, then b.
        errorMsg = errorMsg.Replace("\\", "\\\\").Replace('"', '\'').Replace("\r\n", @"\n").Replace("\n", @"\n").Replace("\r", @"\n");

        // Eval raises a JavaScript Error in the hosting page; any failure while building or
        // evaluating the script is swallowed by the empty catch.
        HtmlPage.Window.Eval("throw new Error(\"Unhandled Error in Silverlight Application " + errorMsg + "\");");
      }
      catch (Exception)
      {
      }
    }
  }
}
