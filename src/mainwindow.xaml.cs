/*
 * Runs a floating launcher window. A splash progress animation plays first, then the window
 * shrinks to a 350×350 panel near the bottom-right of the work area with a draggable center
 * button. Clicking that button expands a wheel of six icon slots, filled first from the configured
 * applications in settings and then from running processes whose main module path can be read.
 * Clicking a slot plays feedback animations and, 1.2 seconds later, switches to a matching running
 * process or starts the configured executable, then collapses the wheel. The shared state is the
 * isExpanded and isDragging flags, the appInfos and runningApps lists that the icon slots and the
 * click handler both index into, and the Settings object. Settings is loaded from and saved to an
 * XML file, and it drives the auto-collapse interval, the wheel opacity and a per-user Run
 * registry entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Text;
using Microsoft.Win32;
using System.Reflection;
using System.Xml.Serialization;
using System.Timers;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using DoubleAnimation = System.Windows.Media.Animation.DoubleAnimation;
using Rect = System.Windows.Rect;
using Color = System.Windows.Media.Color;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using ImageSource = System.Windows.Media.ImageSource;
using FillBehavior = System.Windows.Media.Animation.FillBehavior;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace HIFT
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Fills a WINDOWPLACEMENT for a window. Under the Win32 contract the caller sets its
        /// length field to the structure size before the call.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

        /// <summary>
        /// Managed mirror of the native WINDOWPLACEMENT record, with the fields in native order so
        /// the marshaller can copy them field by field.
        /// </summary>
        public struct WINDOWPLACEMENT
        {
            public int length;
            public int flags;
            public int showCmd;
            public System.Drawing.Point ptMinPosition;
            public System.Drawing.Point ptMaxPosition;
            public System.Drawing.Rectangle rcNormalPosition;
        }

        /// <summary>
        /// Returns true when the given window is minimized.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Returns the id of the thread that created the window and writes its process id to the
        /// out parameter. SwitchToApp uses the thread id to join input with the foreground window.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        /// <summary>
        /// Copies up to nMaxCount - 1 characters of the window's title into the buffer and returns
        /// the number copied. It returns 0 when there is no title or the handle is not a window.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        /// <summary>
        /// Calls the callback once for each top-level window until the callback returns false.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// Returns a handle to the icon at the given index inside an executable or icon file, or a
        /// zero handle when there is none. The caller frees a returned handle with DestroyIcon.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr ExtractIcon(IntPtr hInst, string lpszExeFileName, int nIconIndex);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Releases a GDI object such as the bitmap created by Bitmap.GetHbitmap.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Joins or separates the input processing of two threads. Passing true joins them and
        /// passing false undoes the join.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();

        /// <summary>
        /// True while the wheel of app slots is shown. ExpandWheel sets it at its end and
        /// CollapseWheel clears it at once, before its animation finishes. The mouse handlers and
        /// the auto-collapse timer check it.
        /// </summary>
        private bool isExpanded = false;
        /// <summary>
        /// Set when the left button is pressed over the center button. It is cleared on release, or
        /// when the pointer leaves the button without the button held. While it is set, mouse moves
        /// drag the window and the hover scale-up is skipped.
        /// </summary>
        private bool isDragging = false;
        /// <summary>
        /// Press position in window coordinates, the reference point for every per-move drag delta.
        /// </summary>
        private Point dragStartPoint;
        /// <summary>
        /// The same press point in screen coordinates. The release handler compares against it
        /// because window coordinates shift as the window moves with the drag.
        /// </summary>
        private Point dragStartScreenPoint;
        /// <summary>
        /// Running processes whose main module file name could be read, in Process.GetProcesses
        /// order. GetRunningApps rebuilds it, and slots and clicks index it after appInfos.
        /// </summary>
        private List<Process> runningApps = new List<Process>();
        /// <summary>
        /// Configured applications copied from settings in order. Slot i maps here whenever i is
        /// below its count.
        /// </summary>
        private List<AppInfo> appInfos = new List<AppInfo>();
        /// <summary>
        /// Keyed by each AppInfo instance with its path as the value, and rebuilt together with the
        /// two lists.
        /// </summary>
        private Dictionary<object, string> appPaths = new Dictionary<object, string>();
        /// <summary>
        /// Holds defaults until LoadSettings replaces the whole object after the splash.
        /// </summary>
        private Settings settings = new Settings();
        /// <summary>
        /// Settings file location under the current user's roaming application data folder.
        /// SaveSettings creates the folder when it is missing.
        /// </summary>
        private string settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AbyssSuspend", "settings.xml");
        /// <summary>
        /// One-shot timer that collapses the wheel after a quiet period. Its Elapsed event runs on
        /// a thread-pool thread, so the handler marshals back to the dispatcher.
        /// </summary>
        private System.Timers.Timer autoCollapseTimer;

        /// <summary>
        /// Ticks on the UI thread, so its handler can set control widths directly.
        /// </summary>
        private DispatcherTimer splashTimer;
        /// <summary>
        /// Splash fraction from 0 to 1. It is multiplied by 300 to get the bar width in pixels.
        /// </summary>
        private double splashProgress;

        public MainWindow()
        {
            Console.WriteLine("MainWindow constructor started");
            InitializeComponent();
            
            // 设置窗口为全屏，这样才能获取整个屏幕的鼠标事件
            this.WindowState = WindowState.Maximized;
            // Maximizing and sizing to the primary screen makes the splash cover the whole screen.
            // StartParticleEffect later returns the window to Normal state and shrinks it.
            this.Width = SystemParameters.PrimaryScreenWidth;
            this.Height = SystemParameters.PrimaryScreenHeight;
            
            // 初始化自动折叠定时器
            autoCollapseTimer = new System.Timers.Timer(30000); // 默认30秒
            // The 30-second interval applies only until the splash finishes, when the loaded
            // AutoCollapseTime (in seconds, times 1000) replaces it.
            autoCollapseTimer.Elapsed += AutoCollapseTimer_Elapsed;
            // With AutoReset false the timer fires once per Start. ResetAutoCollapseTimer restarts
            // it on user activity.
            autoCollapseTimer.AutoReset = false;
            
            // 订阅鼠标事件
            MouseMove += MainWindow_MouseMove;
            // Window-level handlers restart the collapse countdown. MouseMove does so only while
            // the wheel is expanded.
            MouseDown += MainWindow_MouseDown;
            
            // 启动开屏动画
            Console.WriteLine("Starting splash animation");
            // Settings loading and the window resize are chained from this animation, so settings
            // still hold defaults when the constructor returns.
            StartSplashAnimation();
            Console.WriteLine("MainWindow constructor completed");
        }

        /// <summary>
        /// Advances the bar by 0.01 every 30 ms. It takes about 100 ticks, roughly 3 seconds, to
        /// reach the full 300-pixel width, and then hands off to StartParticleEffect.
        /// </summary>
        private void StartSplashAnimation()
        {
            // 初始化进度
            splashProgress = 0.0;
            SplashProgressBar.Width = 0;
            
            // 创建进度条动画定时器
            splashTimer = new DispatcherTimer();
            splashTimer.Interval = TimeSpan.FromMilliseconds(30);
            splashTimer.Tick += (s, e) =>
            {
                splashProgress += 0.01;
                // Example: after 50 ticks progress is 0.5 and the bar is 0.5 × 300 = 150 pixels
                // wide.
                SplashProgressBar.Width = splashProgress * 300;
                
                // The test uses >= because repeated 0.01 additions are not exact in binary
                // floating point. Stopping the timer first means no later tick can start the
                // effect a second time.
                if (splashProgress >= 1.0)
                {
                    splashTimer.Stop();
                    // 触发粒子效果
                    StartParticleEffect();
                }
            };
            splashTimer.Start();
        }

        /// <summary>
        /// Hides the splash widgets and fades CloudCanvas out over 1.2 seconds. After a 2-second
        /// delay it loads and saves settings, applies the startup entry and turns the window into
        /// the 350×350 launcher. Half a second after that it hides the splash grid.
        /// </summary>
        private void StartParticleEffect()
        {
            // 隐藏进度条和文本
            SplashText.Visibility = Visibility.Hidden;
            SplashProgressBar.Visibility = Visibility.Hidden;
            SplashProgressText.Visibility = Visibility.Hidden;
            
            // 隐藏内部黑色粗线框框
            SplashBorder.Visibility = Visibility.Hidden;
            
            // 让背景渐变消失，露出淡蓝色背景
            var background = new DoubleAnimation();
            background.From = 1.0;
            background.To = 0.0;
            background.Duration = TimeSpan.FromSeconds(1.2);
            // With the default fill behavior the canvas keeps the end value of 0 after the
            // 1.2-second fade.
            CloudCanvas.BeginAnimation(OpacityProperty, background);
            
            // 延迟2秒后显示主窗口和按钮（像素风格）
            Task.Delay(2000).ContinueWith(_ =>
            {
                // Task.Delay continuations run on a thread-pool thread, so all UI and settings
                // work is marshalled back with Dispatcher.Invoke.
                Dispatcher.Invoke(() =>
                {
                    // 加载设置
                    Console.WriteLine("Starting to load settings...");
                    // LoadSettings must come first because the timer interval, the Run entry and
                    // the save right after it all read the loaded settings. For example,
                    // AutoCollapseTime 30 becomes an interval of 30000 ms.
                    LoadSettings();
                    Console.WriteLine($"Settings loaded. Applications count: {settings.Applications.Count}");
                    
                    // 设置自动折叠时间
                    autoCollapseTimer.Interval = settings.AutoCollapseTime * 1000;
                    
                    // 应用启动设置
                    SetStartup(settings.Startup);
                    
                    // 保存设置，确保settings.xml文件存在
                    SaveSettings();
                    
                    // 设置HIFT为小窗口，位于状态栏右边
                    this.WindowState = WindowState.Normal;
                    // WorkArea excludes the taskbar, and its width and height serve as the right
                    // and bottom edges here. Example: with a 1920×1040 work area, Left = 1920 -
                    // 350 - 20 = 1550 and Top = 1040 - 350 - 60 = 630.
                    var workingArea = SystemParameters.WorkArea;
                    this.Width = 350;
                    this.Height = 350;
                    this.Left = workingArea.Width - this.Width - 20; // 右边添加一些边距
                    this.Top = workingArea.Height - this.Height - 60; // 底部留出状态栏空间
                    
                    // 初始化AppBarGrid为隐藏状态，避免遮挡中心按钮
                    AppBarGrid.Visibility = Visibility.Hidden;
                    // The wheel starts both hidden and fully transparent, and stays that way until
                    // ExpandWheel shows it and plays its storyboard.
                    AppBarGrid.Opacity = 0;
                    
                    // 确保CenterButton可见
                    CenterButton.Visibility = Visibility.Visible;
                    
                    // 调试输出
                    Console.WriteLine("Main window initialized and ready");
                    
                    // 延迟隐藏开屏画面，避免隐藏中心按钮
                    Task.Delay(500).ContinueWith(_ =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            // 隐藏开屏画面
                            SplashGrid.Visibility = Visibility.Hidden;
                            Console.WriteLine("Splash screen hidden");
                        });
                    });
                });
            });
        }

        /// <summary>
        /// Deserializes Settings from settingsPath. When the file is missing it starts from
        /// defaults plus entries for the system Notepad and Calculator executables. On any read or
        /// parse error it falls back to a plain default Settings without those entries.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                // 检查设置文件是否存在
                Console.WriteLine("Checking if settings file exists: " + settingsPath);
                // Defaults are added only when the file is absent. A stored file with an empty
                // application list stays empty.
                if (File.Exists(settingsPath))
                {
                    Console.WriteLine("Settings file exists, loading...");
                    XmlSerializer serializer = new XmlSerializer(typeof(Settings));
                    using (FileStream fs = File.OpenRead(settingsPath))
                    {
                        // The deserialized object replaces the field entirely, so every later
                        // reader sees the file's values.
                        settings = (Settings)serializer.Deserialize(fs);
                        Console.WriteLine($"Settings loaded successfully. Applications: {settings.Applications.Count}");
                    }
                }
                else
                {
                    // 设置文件不存在，使用默认设置
                    Console.WriteLine("Settings file does not exist, using default settings");
                    // SaveSettings runs right after loading, so these default entries are written
                    // to the new file on first start.
                    settings = new Settings();
                    
                    // 添加默认应用图标
                    settings.Applications.Add(new AppInfo { Name = "Notepad", Path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "notepad.exe") });
                    settings.Applications.Add(new AppInfo { Name = "Calculator", Path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "calc.exe") });
                    Console.WriteLine("Added default applications");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error loading settings: " + ex.Message);
                // On failure the previous in-memory object is dropped in favour of a fresh
                // default.
                settings = new Settings();
            }
        }

        /// <summary>
        /// Creates the settings folder when needed and overwrites the file with the current
        /// settings. Failures are only logged, so callers carry on with the in-memory values.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                Console.WriteLine("Settings path: " + settingsPath);
                string directory = System.IO.Path.GetDirectoryName(settingsPath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                    Console.WriteLine("Created directory: " + directory);
                }
                
                XmlSerializer serializer = new XmlSerializer(typeof(Settings));
                // File.Create truncates an existing file, so the file holds only the newly
                // serialized content.
                using (FileStream fs = File.Create(settingsPath))
                {
                    serializer.Serialize(fs, settings);
                    Console.WriteLine("Settings saved");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error saving settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds or removes a value in the current user's Run key. The value is named after the
        /// executable's file name and holds its full path. If the resolved path does not exist,
        /// nothing in the registry changes.
        /// </summary>
        private void SetStartup(bool enable)
        {
            try
            {
                // For a single-file published app Location is an empty string. The extension check
                // then does nothing, and the existence test below returns early.
                string appPath = Assembly.GetExecutingAssembly().Location;
                
                // 检查是否是DLL文件，如果是则尝试找到对应的EXE
                if (System.IO.Path.GetExtension(appPath).Equals(".dll", StringComparison.OrdinalIgnoreCase))
                {
                    string exePath = System.IO.Path.ChangeExtension(appPath, ".exe");
                    if (File.Exists(exePath))
                    {
                        appPath = exePath;
                        Console.WriteLine("Changed app path from DLL to EXE: " + appPath);
                    }
                }
                
                // The value name is the file name alone, so two copies with the same file name in
                // different folders share one Run entry.
                string appName = System.IO.Path.GetFileName(appPath);
                Console.WriteLine($"Setting startup: {enable}, AppPath: {appPath}, AppName: {appName}");
                
                // 确保路径存在
                if (!File.Exists(appPath))
                {
                    Console.WriteLine("Error: Application path does not exist: " + appPath);
                    return;
                }

                // Opening with writable true is required for SetValue and DeleteValue. A null
                // result means the key could not be opened, and that is only logged.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (key != null)
                    {
                        if (enable)
                        {
                            // SetValue replaces any existing value of the same name, so enabling
                            // again just rewrites the path.
                            key.SetValue(appName, appPath);
                            Console.WriteLine("Startup enabled successfully");
                        }
                        else
                        {
                            // Removal happens only when a value exists. Passing false to
                            // DeleteValue also stops it from throwing on a missing value.
                            if (key.GetValue(appName) != null)
                            {
                                key.DeleteValue(appName, false);
                                Console.WriteLine("Startup disabled successfully");
                            }
                            else
                            {
                                Console.WriteLine("Startup key does not exist, no need to delete");
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine("Error: Could not open registry key");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error setting startup: " + ex.Message);
            }
        }

        /// <summary>
        /// Movement counts as activity only while the wheel is open, so a collapsed launcher does
        /// not keep the timer running.
        /// </summary>
        private void MainWindow_MouseMove(object sender, MouseEventArgs e)
        {
            // 当鼠标在轮盘上移动时，重置自动折叠定时器
            if (isExpanded)
            {
                ResetAutoCollapseTimer();
            }
        }

        /// <summary>
        /// Any press restarts the countdown, even when collapsed. The Elapsed handler rechecks
        /// isExpanded, so a firing in that state does nothing.
        /// </summary>
        private void MainWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // 当鼠标按下时，重置自动折叠定时器
            ResetAutoCollapseTimer();
        }

        /// <summary>
        /// Runs on a thread-pool thread. The isExpanded check happens inside the dispatcher call,
        /// so it reads the flag on the same thread that changes it.
        /// </summary>
        private void AutoCollapseTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // 定时器到期，自动折叠轮盘
            Dispatcher.Invoke(() =>
            {
                if (isExpanded)
                {
                    CollapseWheel();
                }
            });
        }

        /// <summary>
        /// Stop followed by Start restarts the full interval from now instead of resuming the
        /// remaining time.
        /// </summary>
        private void ResetAutoCollapseTimer()
        {
            if (autoCollapseTimer != null)
            {
                autoCollapseTimer.Stop();
                autoCollapseTimer.Start();
            }
        }

        /// <summary>
        /// Rebuilds runningApps, appInfos and appPaths on a thread-pool thread, then calls
        /// UpdateAppIcons in a continuation scheduled on the synchronization context current at the
        /// call. The returned task is that continuation, so awaiting it also waits for the icons.
        /// </summary>
        private Task GetRunningApps()
        {
            return Task.Run(() =>
            {
                // All three collections are emptied before refilling, so the slots reflect only
                // this pass.
                runningApps.Clear();
                appInfos.Clear();
                appPaths.Clear();
                
                // 获取系统中运行的进程
                Console.WriteLine("Getting running processes...");
                foreach (Process process in Process.GetProcesses())
                {
                    try
                    {
                        // 只获取能访问到主模块的进程
                        if (!string.IsNullOrEmpty(process.MainModule?.FileName))
                        {
                            runningApps.Add(process);
                        }
                    }
                    catch
                    {
                        // 忽略无法访问的进程
                    }
                }
                Console.WriteLine($"Found {runningApps.Count} running processes");
                
                // 从设置中获取应用程序
                Console.WriteLine($"Settings applications count: {settings.Applications.Count}");
                // Configured applications are added in settings order with no check that their
                // files exist. A missing file later leaves a blank icon.
                foreach (AppInfo app in settings.Applications)
                {
                    Console.WriteLine($"Processing setting app: {app.Name}, Path: {app.Path}");
                    appInfos.Add(app);
                    appPaths[app] = app.Path;
                }
                Console.WriteLine($"Final appInfos count: {appInfos.Count}");
            }).ContinueWith(task =>
            {
                // FromCurrentSynchronizationContext is evaluated when GetRunningApps is called. It
                // needs a synchronization context on the calling thread, such as the UI thread, or
                // it throws InvalidOperationException.
                UpdateAppIcons();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Clears and refills the six fixed image slots. Slot i shows appInfos[i] when i is below
        /// appInfos.Count, otherwise runningApps[i - appInfos.Count] if that index exists,
        /// otherwise nothing. Example: with 2 configured apps and 10 running processes, slots 0–1
        /// are the configured apps and slots 2–5 are running processes 0–3. App_MouseDown uses the
        /// same mapping.
        /// </summary>
        private void UpdateAppIcons()
        {
            Console.WriteLine("Updating app icons...");
            
            // 重置所有图标
            App1Icon.Source = null;
            App2Icon.Source = null;
            App3Icon.Source = null;
            App4Icon.Source = null;
            App5Icon.Source = null;
            App6Icon.Source = null;
            
            Console.WriteLine($"Running apps count: {runningApps.Count}");
            Console.WriteLine($"App infos count: {appInfos.Count}");
            
            // 为每个图标设置对应的应用图标（优先显示设置中的应用）
            for (int i = 0; i < 6; i++)
            {
                ImageSource icon = null;
                
                // 优先使用设置中的应用图标
                if (i < appInfos.Count)
                {
                    var appInfo = appInfos[i];
                    Console.WriteLine($"Getting icon for app: {appInfo.Name}, Path: {appInfo.Path}");
                    // A null icon, from a missing file or a failed extraction, leaves the slot
                    // blank without skipping to another app.
                    icon = GetAppIconFromPath(appInfo.Path);
                    Console.WriteLine($"Icon for {appInfo.Name}: {icon != null}");
                }
                // 其次使用正在运行的应用图标
                else if (i < appInfos.Count + runningApps.Count)
                {
                    int index = i - appInfos.Count;
                    if (index < runningApps.Count)
                    {
                        var process = runningApps[index];
                        Console.WriteLine($"Getting icon for running app: {process.ProcessName}");
                        icon = GetAppIcon(process);
                        Console.WriteLine($"Icon for {process.ProcessName}: {icon != null}");
                    }
                }
                
                // Maps the loop index to one of the six named Image controls. Any index outside
                // 0–5 would set nothing.
                switch (i)
                {
                    case 0: App1Icon.Source = icon; break;
                    case 1: App2Icon.Source = icon; break;
                    case 2: App3Icon.Source = icon; break;
                    case 3: App4Icon.Source = icon; break;
                    case 4: App5Icon.Source = icon; break;
                    case 5: App6Icon.Source = icon; break;
                }
            }
            Console.WriteLine("App icons updated");
        }

        /// <summary>
        /// Reading MainModule can throw for protected processes. Any failure yields null and a
        /// blank slot.
        /// </summary>
        private ImageSource GetAppIcon(Process process)
        {
            try
            {
                string exePath = process.MainModule.FileName;
                return GetAppIconFromPath(exePath);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries Icon.ExtractAssociatedIcon first, then the shell ExtractIcon for the first icon in
        /// the file. Each result is turned into a WPF BitmapSource through a GDI bitmap. Returns
        /// null for a missing file or when both attempts fail, and exceptions are logged rather
        /// than thrown.
        /// </summary>
        private ImageSource GetAppIconFromPath(string exePath)
        {
            try
            {
                Console.WriteLine($"Getting icon from path: {exePath}");
                
                // 确保文件存在
                if (!File.Exists(exePath))
                {
                    Console.WriteLine($"File does not exist: {exePath}");
                    return null;
                }

                // 尝试使用Icon.ExtractAssociatedIcon方法
                try
                {
                    using var icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
                    if (icon != null)
                    {
                        Console.WriteLine("Icon extracted successfully using ExtractAssociatedIcon");
                        using var bitmap = icon.ToBitmap();
                        // GetHbitmap creates a native GDI bitmap that garbage collection does not
                        // free. DeleteObject releases it once CreateBitmapSourceFromHBitmap has
                        // built the BitmapSource.
                        var hBitmap = bitmap.GetHbitmap();
                        var imageSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                            hBitmap,
                            IntPtr.Zero,
                            System.Windows.Int32Rect.Empty,
                            BitmapSizeOptions.FromEmptyOptions());
                        DeleteObject(hBitmap);
                        return imageSource;
                    }
                    else
                    {
                        Console.WriteLine("Failed to extract icon using ExtractAssociatedIcon");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error using ExtractAssociatedIcon: {ex.Message}");
                }

                // 如果第一种方法失败，尝试使用Shell提取图标
                try
                {
                    // Index 0 asks for the first icon in the file. A zero handle means none was
                    // found, and the method falls through to return null.
                    IntPtr hIcon = ExtractIcon(IntPtr.Zero, exePath, 0);
                    if (hIcon != IntPtr.Zero)
                    {
                        Console.WriteLine("Icon extracted successfully using ExtractIcon");
                        using var icon = System.Drawing.Icon.FromHandle(hIcon);
                        using var bitmap = icon.ToBitmap();
                        var hBitmap = bitmap.GetHbitmap();
                        var imageSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                            hBitmap,
                            IntPtr.Zero,
                            System.Windows.Int32Rect.Empty,
                            BitmapSizeOptions.FromEmptyOptions());
                        DeleteObject(hBitmap);
                        // Icon.FromHandle does not take ownership of the handle, so the native
                        // icon is released here with DestroyIcon.
                        DestroyIcon(hIcon);
                        return imageSource;
                    }
                    else
                    {
                        Console.WriteLine("Failed to extract icon using ExtractIcon");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error using ExtractIcon: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error getting icon: {ex.Message}");
            }
            
            return null;
        }

        /// <summary>
        /// Brings a process's main window forward with escalating attempts, each followed by a 100
        /// ms pause: restore, SetForegroundWindow, minimize then restore, SetWindowPos, and joining
        /// input with the foreground thread. Each later attempt runs only while the last
        /// SetForegroundWindow returned false. The window is then asked to maximize whatever the
        /// outcome. Nothing happens for a null process or one with a zero main window handle.
        /// </summary>
        private void SwitchToApp(Process process)
        {
            try
            {
                if (process != null)
                {
                    Console.WriteLine($"Switching to process: {process.ProcessName}, ID: {process.Id}");
                    Console.WriteLine($"MainWindowHandle: {process.MainWindowHandle}");
                    
                    if (process.MainWindowHandle != IntPtr.Zero)
                    {
                        IntPtr hWnd = process.MainWindowHandle;
                        
                        // 方法1: 尝试使用ShowWindow恢复窗口
                        Console.WriteLine("Method 1: Trying to restore window");
                        ShowWindow(hWnd, 9); // SW_RESTORE = 9
                        // Thread.Sleep blocks the calling thread, which is the UI thread when
                        // called from App_MouseDown. With every fallback taken the pauses add up
                        // to 6 × 100 = 600 ms.
                        Thread.Sleep(100);
                        
                        // 方法2: 尝试使用SetForegroundWindow
                        Console.WriteLine("Method 2: Trying to set foreground window");
                        // Windows may refuse a foreground change requested by a process that is
                        // not in the foreground itself. In that case this returns false and the
                        // fallbacks below run.
                        bool result = SetForegroundWindow(hWnd);
                        Console.WriteLine($"SetForegroundWindow result: {result}");
                        Thread.Sleep(100);
                        
                        // 方法3: 如果SetForegroundWindow失败，尝试最小化再恢复
                        if (!result)
                        {
                            Console.WriteLine("Method 3: Trying minimize then restore");
                            ShowWindow(hWnd, 6); // SW_MINIMIZE = 6
                            Thread.Sleep(100);
                            ShowWindow(hWnd, 9); // SW_RESTORE = 9
                            Thread.Sleep(100);
                            result = SetForegroundWindow(hWnd);
                            Console.WriteLine($"SetForegroundWindow after minimize/restore: {result}");
                        }
                        
                        // 方法4: 尝试使用SetWindowPos
                        if (!result)
                        {
                            Console.WriteLine("Method 4: Trying SetWindowPos");
                            // The flag values are the ones named in the trailing comment. The
                            // window is re-shown before another SetForegroundWindow attempt.
                            SetWindowPos(hWnd, new IntPtr(-2), 0, 0, 0, 0, 0x0001 | 0x0040); // HWND_NOTOPMOST, SWP_NOSIZE | SWP_SHOWWINDOW
                            Thread.Sleep(100);
                            result = SetForegroundWindow(hWnd);
                            Console.WriteLine($"SetForegroundWindow after SetWindowPos: {result}");
                        }
                        
                        // 方法5: 尝试使用AttachThreadInput
                        if (!result)
                        {
                            Console.WriteLine("Method 5: Trying AttachThreadInput");
                            try
                            {
                                IntPtr foregroundWindow = GetForegroundWindow();
                                uint dwForegroundProcessId = 0;
                                uint dwForegroundThread = GetWindowThreadProcessId(foregroundWindow, out dwForegroundProcessId);
                                uint dwCurrentThread = GetCurrentThreadId();
                                
                                // Joining this thread's input with the thread that owns the
                                // current foreground window lets the SetForegroundWindow call act
                                // from the foreground's input state. The join is undone right
                                // after the attempt.
                                if (AttachThreadInput(dwCurrentThread, dwForegroundThread, true))
                                {
                                    Console.WriteLine("AttachThreadInput succeeded");
                                    result = SetForegroundWindow(hWnd);
                                    Console.WriteLine($"SetForegroundWindow after AttachThreadInput: {result}");
                                    AttachThreadInput(dwCurrentThread, dwForegroundThread, false);
                                }
                                else
                                {
                                    Console.WriteLine("AttachThreadInput failed");
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"Error with AttachThreadInput: {ex.Message}");
                            }
                            Thread.Sleep(100);
                        }
                        
                        // 方法6: 最大化窗口
                        Console.WriteLine("Method 6: Trying to maximize window");
                        // Runs whether an earlier attempt succeeded or every one failed, so a
                        // window with a main handle is always asked to maximize.
                        ShowWindow(hWnd, 3); // SW_MAXIMIZE = 3
                    }
                    else
                    {
                        Console.WriteLine("MainWindowHandle is IntPtr.Zero, cannot switch to app");
                    }
                }
                else
                {
                    Console.WriteLine("Process is null, cannot switch to app");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error switching to app: {ex.Message}");
                Console.WriteLine($"Stack trace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Scans Process.GetProcesses once and returns the first process that passes any test. For
        /// each process the tests run in this order: same full path ignoring case, same executable
        /// file name, process name equal to the file name minus .exe, fixed name rules for two
        /// hard-coded launcher file names, and then window-title fragments for those same two.
        /// Because all tests run per process, an earlier process matching only by name wins over a
        /// later exact-path match. Returns null when nothing matches or the scan throws.
        /// </summary>
        private Process FindRunningProcess(string appPath)
        {
            try
            {
                // 提取文件名，用于匹配
                string appExeName = System.IO.Path.GetFileName(appPath);
                Console.WriteLine($"=== Looking for running process: {appExeName} ===");
                
                // 尝试通过路径匹配进程
                string normalizedAppPath = System.IO.Path.GetFullPath(appPath).ToLower();
                Console.WriteLine($"Normalized app path: {normalizedAppPath}");
                
                // 首先尝试精确匹配
                foreach (Process process in Process.GetProcesses())
                {
                    try
                    {
                        Console.WriteLine($"Checking process: {process.ProcessName}, ID: {process.Id}");
                        
                        // 尝试获取进程路径
                        try
                        {
                            // When MainModule cannot be read, only these two tests are skipped.
                            // The name and title tests below still run for that process.
                            if (!string.IsNullOrEmpty(process.MainModule?.FileName))
                            {
                                string processExeName = System.IO.Path.GetFileName(process.MainModule.FileName);
                                string currentNormalizedPath = System.IO.Path.GetFullPath(process.MainModule.FileName).ToLower();
                                Console.WriteLine($"Process details: ExeName={processExeName}, Path={currentNormalizedPath}, ProcessName={process.ProcessName}");
                                
                                // 精确路径匹配
                                if (currentNormalizedPath.Equals(normalizedAppPath))
                                {
                                    Console.WriteLine("Found exact path match");
                                    return process;
                                }
                                
                                // 匹配可执行文件名
                                if (processExeName.Equals(appExeName, StringComparison.OrdinalIgnoreCase))
                                {
                                    Console.WriteLine("Found filename match");
                                    return process;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Error accessing process MainModule: {ex.Message}");
                        }
                        
                        // 尝试通过进程名称匹配
                        string processNameWithoutExt = appExeName.Replace(".exe", "").ToLower();
                        if (process.ProcessName.Equals(processNameWithoutExt, StringComparison.OrdinalIgnoreCase))
                        {
                            Console.WriteLine($"Found process name match: {process.ProcessName}");
                            return process;
                        }
                        
                        // 特殊处理希沃白板相关进程
                        if (appExeName.Equals("swenlauncher.exe", StringComparison.OrdinalIgnoreCase))
                        {
                            Console.WriteLine($"Checking special case for swenlauncher.exe, process name: {process.ProcessName}");
                            if (process.ProcessName.Equals("希沃白板", StringComparison.OrdinalIgnoreCase))
                            {
                                Console.WriteLine("Found special case match for swenlauncher.exe");
                                return process;
                            }
                            // 尝试部分匹配
                            if (process.ProcessName.Contains("希沃") || process.ProcessName.Contains("白板"))
                            {
                                Console.WriteLine("Found partial match for swenlauncher.exe");
                                return process;
                            }
                        }
                        // 特殊处理数字教材相关进程
                        else if (appExeName.Equals("DigitalBookSingle.exe", StringComparison.OrdinalIgnoreCase))
                        {
                            Console.WriteLine($"Checking special case for DigitalBookSingle.exe, process name: {process.ProcessName}");
                            if (process.ProcessName.Equals("数字教材", StringComparison.OrdinalIgnoreCase))
                            {
                                Console.WriteLine("Found special case match for DigitalBookSingle.exe");
                                return process;
                            }
                            // 尝试部分匹配
                            if (process.ProcessName.Contains("数字") || process.ProcessName.Contains("教材"))
                            {
                                Console.WriteLine("Found partial match for DigitalBookSingle.exe");
                                return process;
                            }
                            // 尝试匹配进程名称中的DigitalBook或Book
                            if (process.ProcessName.Contains("DigitalBook", StringComparison.OrdinalIgnoreCase) ||
                                process.ProcessName.Contains("Book", StringComparison.OrdinalIgnoreCase))
                            {
                                Console.WriteLine("Found partial match for DigitalBookSingle.exe (contains DigitalBook or Book)");
                                return process;
                            }
                        }
                        
                        // 尝试通过主窗口标题匹配
                        try
                        {
                            StringBuilder windowTitle = new StringBuilder(256);
                            // GetWindowText returns the copied length, and 0 when there is no
                            // title or the main window handle is zero. So title tests run only for
                            // processes with a captioned main window, and titles longer than 255
                            // characters are cut off.
                            if (GetWindowText(process.MainWindowHandle, windowTitle, 256) > 0)
                            {
                                string title = windowTitle.ToString();
                                Console.WriteLine($"Process {process.ProcessName} (ID: {process.Id}) window title: {title}");
                                
                                // 特殊处理希沃白板相关进程
                                if ((appExeName.Equals("swenlauncher.exe", StringComparison.OrdinalIgnoreCase) && 
                                    (title.Contains("希沃") || title.Contains("白板"))))
                                {
                                    Console.WriteLine($"Found window title match for {appExeName}");
                                    return process;
                                }
                                // 特殊处理数字教材相关进程
                                if ((appExeName.Equals("DigitalBookSingle.exe", StringComparison.OrdinalIgnoreCase) && 
                                    (title.Contains("数字") || title.Contains("教材") || 
                                     title.Contains("DigitalBook", StringComparison.OrdinalIgnoreCase) || 
                                     title.Contains("Book", StringComparison.OrdinalIgnoreCase))))
                                {
                                    Console.WriteLine($"Found window title match for {appExeName}");
                                    return process;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Error getting window title: {ex.Message}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error checking process {process.ProcessName} (ID: {process.Id}): {ex.Message}");
                    }
                }
                
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error finding running process: {ex.Message}");
                Console.WriteLine($"Stack trace: {ex.StackTrace}");
            }
            
            Console.WriteLine("=== No matching process found ===");
            return null;
        }

        /// <summary>
        /// Starts a possible drag. It records the press point in both coordinate spaces and
        /// captures the mouse to the button, so moves and the release still arrive if the pointer
        /// leaves it.
        /// </summary>
        private void CenterButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Console.WriteLine("CenterButton_MouseDown called");
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                isDragging = true;
                dragStartPoint = e.GetPosition(this);
                dragStartScreenPoint = PointToScreen(dragStartPoint);
                Mouse.Capture(sender as UIElement);
                Console.WriteLine("Mouse captured, dragStartPoint: " + dragStartPoint.ToString());
            }
        }

        /// <summary>
        /// Moves the window by the pointer's drift from the press point in window coordinates.
        /// Because the window then shifts under the pointer, each move measures against the same
        /// point and the grab spot stays under the cursor. The result is clamped to the range 0 to
        /// work-area width minus window width, and the same for height.
        /// </summary>
        private void CenterButton_MouseMove(object sender, MouseEventArgs e)
        {
            if (isDragging && e.LeftButton == MouseButtonState.Pressed)
            {
                Point currentPosition = e.GetPosition(this);
                double deltaX = currentPosition.X - dragStartPoint.X;
                double deltaY = currentPosition.Y - dragStartPoint.Y;

                // 移动整个窗口
                this.Left += deltaX;
                this.Top += deltaY;
                
                // 确保窗口不会移出屏幕
                var workingArea = SystemParameters.WorkArea;
                // Example: in a 1920-wide work area with a 350-wide window, a Left of 1600 is
                // clamped to 1570 and a Left of -30 to 0.
                this.Left = Math.Max(0, Math.Min(this.Left, workingArea.Width - this.Width));
                this.Top = Math.Max(0, Math.Min(this.Top, workingArea.Height - this.Height));
            }
        }

        /// <summary>
        /// Treats the release as a click when the pointer moved at most 5 pixels on each axis from
        /// the press, measured in screen coordinates. A click toggles the wheel, and a longer drag
        /// just ends. Example: 3 right and 4 down toggles, while 6 right does not. A release
        /// without a tracked drag also toggles.
        /// </summary>
        private void CenterButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Console.WriteLine("CenterButton_MouseUp called");
            if (isDragging)
            {
                // 按屏幕坐标比较，窗口随鼠标移动后仍能识别拖动
                Point currentPosition = PointToScreen(e.GetPosition(this));
                double deltaX = currentPosition.X - dragStartScreenPoint.X;
                double deltaY = currentPosition.Y - dragStartScreenPoint.Y;
                Console.WriteLine("Drag delta: X=" + deltaX.ToString() + ", Y=" + deltaY.ToString());
                
                // 如果位移很小，认为是点击
                if (Math.Abs(deltaX) <= 5 && Math.Abs(deltaY) <= 5)
                {
                    Console.WriteLine("Click detected, isExpanded: " + isExpanded.ToString());
                    if (isExpanded)
                    {
                        CollapseWheel();
                    }
                    else
                    {
                        ExpandWheel();
                    }
                }
                
                isDragging = false;
                // Releasing capture returns mouse events to whatever element is under the pointer.
                Mouse.Capture(null);
                Console.WriteLine("Mouse released, isDragging: " + isDragging.ToString());
            }
            else
            {
                Console.WriteLine("Not dragging, isExpanded: " + isExpanded.ToString());
                if (isExpanded)
                {
                    CollapseWheel();
                }
                else
                {
                    ExpandWheel();
                }
            }
        }

        /// <summary>
        /// The grow effect is skipped during a drag. A missing storyboard resource or a failed cast
        /// is ignored.
        /// </summary>
        private void CenterButton_MouseEnter(object sender, MouseEventArgs e)
        {
            // 只有在非拖拽状态时才应用放大效果
            if (!isDragging)
            {
                try
                {
                    // 为按钮添加放大效果
                    var scaleToLargeStoryboard = (Storyboard)FindResource("CenterButtonScaleUp");
                    scaleToLargeStoryboard.Begin();
                }
                catch
                {
                    // 忽略动画错误
                }
            }
        }

        /// <summary>
        /// If the button is no longer held when the pointer leaves, any leftover drag state and
        /// capture are cleared, so a release that happened elsewhere cannot leave dragging set.
        /// </summary>
        private void CenterButton_MouseLeave(object sender, MouseEventArgs e)
        {
            // 确保清除拖拽状态，防止黏滞问题
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                isDragging = false;
                Mouse.Capture(null);
            }
            
            // 只有在非拖拽状态时才应用恢复效果
            if (!isDragging)
            {
                try
                {
                    // 为按钮添加恢复效果
                    var scaleToNormalStoryboard = (Storyboard)FindResource("CenterButtonScaleDown");
                    scaleToNormalStoryboard.Begin();
                }
                catch
                {
                    // 忽略动画错误
                }
            }
        }

        /// <summary>
        /// Gives the hovered Border a TransformGroup of a translate followed by a scale, keeping an
        /// existing TranslateTransform and centering the origin. It then animates the scale from 1
        /// to 1.1 over 0.15 seconds. PlayAppSwitchAnimation relies on this same layout, with the
        /// scale at index 1.
        /// </summary>
        private void AppIcon_MouseEnter(object sender, MouseEventArgs e)
        {
            var border = sender as Border;
            if (border != null)
            {
                var transformGroup = border.RenderTransform as TransformGroup;
                if (transformGroup == null)
                {
                    transformGroup = new TransformGroup();
                    // Any other kind of existing transform is discarded and replaced by a fresh
                    // translate.
                    var existingTransform = border.RenderTransform as TranslateTransform;
                    if (existingTransform != null)
                    {
                        transformGroup.Children.Add(existingTransform);
                    }
                    else
                    {
                        transformGroup.Children.Add(new TranslateTransform());
                    }
                    transformGroup.Children.Add(new ScaleTransform(1, 1));
                    border.RenderTransformOrigin = new Point(0.5, 0.5);
                    border.RenderTransform = transformGroup;
                }

                var scaleTransform = transformGroup.Children.OfType<ScaleTransform>().FirstOrDefault();
                if (scaleTransform != null)
                {
                    var scaleAnimation = new DoubleAnimation
                    {
                        From = 1,
                        To = 1.1,
                        Duration = TimeSpan.FromSeconds(0.15)
                    };
                    // One animation object drives both axes so they stay in step. With the default
                    // fill the scale holds at 1.1 until the leave handler animates it back.
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
                }
            }
        }

        /// <summary>
        /// Acts only when a TransformGroup exists, such as the one built on enter, and animates its
        /// scale from 1.1 back to 1.
        /// </summary>
        private void AppIcon_MouseLeave(object sender, MouseEventArgs e)
        {
            var border = sender as Border;
            if (border != null && border.RenderTransform is TransformGroup transformGroup)
            {
                var scaleTransform = transformGroup.Children.OfType<ScaleTransform>().FirstOrDefault();
                if (scaleTransform != null)
                {
                    var scaleAnimation = new DoubleAnimation
                    {
                        From = 1.1,
                        To = 1,
                        Duration = TimeSpan.FromSeconds(0.15)
                    };
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
                }
            }
        }

        /// <summary>
        /// Refreshes both app lists and the slot icons first, then centres AppBarGrid in the window
        /// and shows it. It plays ExpandStoryboard with its first animation's target set to the
        /// configured opacity, marks the wheel expanded and starts the collapse countdown. Being
        /// async void, it returns to its caller at the first await, so isExpanded turns true only
        /// after the refresh has finished.
        /// </summary>
        private async void ExpandWheel()
        {
            Console.WriteLine("ExpandWheel called");
            
            // 获取运行中的应用和设置中的应用
            await GetRunningApps();
            Console.WriteLine("GetRunningApps completed");
            
            // 调试输出
            Console.WriteLine($"Window width: {this.Width}, height: {this.Height}");
            
            // 显式设置AppBarGrid的位置，确保它跟随窗口
            AppBarGrid.Margin = new Thickness((this.Width - AppBarGrid.Width) / 2, (this.Height - AppBarGrid.Height) / 2, 0, 0);
            Console.WriteLine($"AppBarGrid margin set to: {AppBarGrid.Margin}");
            
            // 直接显示AppBarGrid
            AppBarGrid.Visibility = Visibility.Visible;
            Console.WriteLine($"AppBarGrid visibility set to: {AppBarGrid.Visibility}");
            
            // 播放展开动画
            var storyboard = (Storyboard)FindResource("ExpandStoryboard");
            Console.WriteLine("Storyboard found");
            // 展开动画结束于设置中的透明度
            ((DoubleAnimation)storyboard.Children[0]).To = settings.Opacity;
            storyboard.Begin();
            Console.WriteLine("Storyboard started");
            
            isExpanded = true;
            Console.WriteLine($"isExpanded set to: {isExpanded}");
            
            // 重置自动折叠定时器
            ResetAutoCollapseTimer();
            Console.WriteLine("Auto-collapse timer reset");
        }

        /// <summary>
        /// Plays CollapseStoryboard and hides AppBarGrid when it completes. isExpanded is cleared
        /// and the timer stopped at once, so the next click on the center button expands again even
        /// while the collapse animation is still running.
        /// </summary>
        private void CollapseWheel()
        {
            // 播放折叠动画
            var storyboard = (Storyboard)FindResource("CollapseStoryboard");
            storyboard.Completed += (s, e) =>
            {
                // 只隐藏AppBarGrid，保留中心按钮
                AppBarGrid.Visibility = Visibility.Hidden;
            };
            storyboard.Begin();
            
            isExpanded = false;
            
            // 停止自动折叠定时器
            if (autoCollapseTimer != null)
            {
                autoCollapseTimer.Stop();
            }
        }

        /// <summary>
        /// Opens SettingsWindow modally, prefilled from settings and placed centred 10 pixels above
        /// the launcher, clamped to the primary screen. On a true dialog result the values are
        /// copied back, then the timer interval, wheel opacity, Run entry and file are updated. If
        /// the wheel is open its slots are refreshed.
        /// </summary>
        private void SettingsButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Console.WriteLine("SettingsButton_MouseDown called");
            
            // 打开设置窗口
            SettingsWindow settingsWindow = new SettingsWindow();
            settingsWindow.AutoCollapseTime = settings.AutoCollapseTime;
            settingsWindow.Opacity = settings.Opacity;
            settingsWindow.Startup = settings.Startup;
            settingsWindow.Applications = settings.Applications;
            
            // 计算设置弹窗的位置，确保它完全显示在屏幕内
            double screenWidth = SystemParameters.PrimaryScreenWidth;
            double screenHeight = SystemParameters.PrimaryScreenHeight;
            
            // 计算设置弹窗的目标位置（基于主窗口位置）
            double targetLeft = this.Left + (this.Width - settingsWindow.Width) / 2;
            // Example: launcher at Left 1550, Top 630 and 350 wide, with a 400×300 dialog, gives
            // targetLeft = 1550 + (350 - 400) / 2 = 1525 and targetTop = 630 - 300 - 10 = 320. On
            // a 1920-wide screen Left is then capped at 1920 - 400 = 1520.
            double targetTop = this.Top - settingsWindow.Height - 10; // 主窗口上方
            
            // 确保设置弹窗不会超出屏幕边界
            settingsWindow.Left = Math.Max(0, Math.Min(targetLeft, screenWidth - settingsWindow.Width));
            settingsWindow.Top = Math.Max(0, Math.Min(targetTop, screenHeight - settingsWindow.Height));
            
            // ShowDialog returns true only when DialogResult is set to true. Closing or cancelling
            // leaves settings unchanged.
            if (settingsWindow.ShowDialog() == true)
            {
                // 应用设置
                settings.AutoCollapseTime = settingsWindow.AutoCollapseTime;
                settings.Opacity = settingsWindow.Opacity;
                settings.Startup = settingsWindow.Startup;
                settings.Applications = settingsWindow.Applications;
                
                // 更新自动折叠定时器
                if (autoCollapseTimer != null)
                {
                    autoCollapseTimer.Interval = settings.AutoCollapseTime * 1000;
                }
                
                // 应用透明度设置
                AppBarGrid.Opacity = settings.Opacity;
                
                // 应用启动设置
                SetStartup(settings.Startup);
                
                // 保存设置
                SaveSettings();
                
                // 更新应用图标
                if (isExpanded)
                {
                    // The returned task is not awaited. The lists refill in the background, and
                    // the icons update when the continuation runs.
                    GetRunningApps();
                }
            }
        }

        /// <summary>
        /// Handles a click on one of the Borders named App1 to App6. It plays the icon pulse and
        /// shows the switching caption with the slot's app name. After 1.2 seconds it resolves the
        /// same slot again: a configured app is switched to if running, or else started, and a
        /// listed running process is switched to. The wheel then collapses. The slot-to-app mapping
        /// is the one UpdateAppIcons uses.
        /// </summary>
        private void App_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var border = sender as Border;
            if (border != null)
            {
                // 播放切换动画
                PlayAppSwitchAnimation(border);

                // 然后切换到目标应用
                int appIndex = -1;
                string appName = ""; // 存储应用名称
                
                // Border names map to zero-based slots. Any other name leaves appIndex at -1,
                // which skips the name lookup and only logs and collapses after the delay.
                switch (border.Name)
                {
                    case "App1": appIndex = 0; break;
                    case "App2": appIndex = 1; break;
                    case "App3": appIndex = 2; break;
                    case "App4": appIndex = 3; break;
                    case "App5": appIndex = 4; break;
                    case "App6": appIndex = 5; break;
                }
                
                // 获取应用名称用于显示动画效果
                if (appIndex >= 0)
                {
                    // A slot past both lists has no name, so no caption is shown for an empty
                    // slot.
                    int totalApps = appInfos.Count + runningApps.Count;
                    if (appIndex < totalApps)
                    {
                        if (appIndex < appInfos.Count)
                        {
                            // 优先显示设置中的应用
                            var appInfo = appInfos[appIndex];
                            appName = appInfo.Name;
                        }
                        else
                        {
                            // 其次显示正在运行的应用
                            int actualIndex = appIndex - appInfos.Count;
                            if (actualIndex < runningApps.Count)
                            {
                                var process = runningApps[actualIndex];
                                appName = process.ProcessName;
                            }
                        }
                    }
                }
                
                // 显示应用切换效果动画（无论能否找到进程）
                if (!string.IsNullOrEmpty(appName))
                {
                    ShowAppSwitchEffect(appName);
                }
                
                // 延迟1.2秒后启动应用
                Task.Delay(1200).ContinueWith(_ =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        if (appIndex >= 0)
                        {
                            Console.WriteLine($"App index: {appIndex}");
                            int totalApps = appInfos.Count + runningApps.Count;
                            Console.WriteLine($"Total apps: {totalApps}, appInfos count: {appInfos.Count}, runningApps count: {runningApps.Count}");
                            
                            // 检查索引是否有效
                            if (appIndex < totalApps)
                            {
                                // 优先处理设置中的应用
                                if (appIndex < appInfos.Count)
                                {
                                    Console.WriteLine($"App info index: {appIndex}");
                                    if (appIndex < appInfos.Count)
                                    {
                                        var appInfo = appInfos[appIndex];
                                        try
                                        {
                                            Console.WriteLine($"Processing app: {appInfo.Name}, Path: {appInfo.Path}");
                                            // 确保应用路径存在
                                            if (File.Exists(appInfo.Path))
                                            {
                                                Console.WriteLine($"App path exists: {appInfo.Path}");
                                                
                                                // 首先尝试找到并切换到现有进程
                                                Process existingProcess = FindRunningProcess(appInfo.Path);
                                                if (existingProcess != null)
                                                {
                                                    Console.WriteLine($"App already running, switching to it. Process ID: {existingProcess.Id}");
                                                    SwitchToApp(existingProcess);
                                                }
                                                else
                                                {
                                                    // 应用未运行，启动它
                                                    Console.WriteLine("App not running, starting new instance");
                                                    try
                                                    {
                                                        ProcessStartInfo startInfo = new ProcessStartInfo(appInfo.Path);
                                                        // With UseShellExecute true the shell opens the
                                                        // path. Process.Start can then return null when no
                                                        // new process object results, which is logged.
                                                        startInfo.UseShellExecute = true;
                                                        Console.WriteLine($"ProcessStartInfo created for: {appInfo.Path}");
                                                        Process process = Process.Start(startInfo);
                                                        if (process != null)
                                                        {
                                                            Console.WriteLine($"App started successfully with Process ID: {process.Id}");
                                                        }
                                                        else
                                                        {
                                                            Console.WriteLine("Process.Start returned null");
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        Console.WriteLine($"Error starting app: {ex.Message}");
                                                        Console.WriteLine($"Stack trace: {ex.StackTrace}");
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                Console.WriteLine($"App path does not exist: {appInfo.Path}");
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Console.WriteLine($"Error processing app: {ex.Message}");
                                            Console.WriteLine($"Stack trace: {ex.StackTrace}");
                                            MessageBox.Show($"启动应用时出错: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                                        }
                                    }
                                    else
                                    {
                                        Console.WriteLine($"App info index out of range: {appIndex}, appInfos count: {appInfos.Count}");
                                    }
                                }
                                else
                                {
                                    // 处理正在运行的应用
                                    int actualIndex = appIndex - appInfos.Count;
                                    Console.WriteLine($"Running app index: {actualIndex}");
                                    if (actualIndex < runningApps.Count)
                                    {
                                        var process = runningApps[actualIndex];
                                        Console.WriteLine($"Switching to running app: {process.ProcessName}");
                                        SwitchToApp(process);
                                    }
                                }
                            }
                            else
                            {
                                Console.WriteLine($"App index out of range: {appIndex}, total apps: {totalApps}");
                            }
                        }
                        else
                        {
                            Console.WriteLine($"Invalid app index: {appIndex}");
                        }

                        // Collapses whether the slot resolved to an app or not, which also stops
                        // the auto-collapse timer.
                        CollapseWheel();
                    });
                });
            }
        }

        // 播放应用切换动画（像素风格）
        private void PlayAppSwitchAnimation(Border appIcon)
        {
            // Scales the icon to 1.3 and fades it to 0.6 over 0.3 s, then 600 ms later animates
            // both back over 0.3 s on the dispatcher. The scale is read as child 1 of a
            // TransformGroup, the layout AppIcon_MouseEnter builds. Any exception, such as a
            // transform that is not a group, is logged and the pulse is skipped.
            try
            {
                Console.WriteLine("PlayAppSwitchAnimation called");
                
                // 确保应用图标有变换
                if (appIcon.RenderTransform == null)
                {
                    var transformGroup = new TransformGroup();
                    transformGroup.Children.Add(new TranslateTransform());
                    transformGroup.Children.Add(new ScaleTransform(1, 1));
                    appIcon.RenderTransformOrigin = new Point(0.5, 0.5);
                    appIcon.RenderTransform = transformGroup;
                    Console.WriteLine("Created RenderTransform for app icon");
                }

                // 像素风格的缩放动画
                var scaleXAnimation = new DoubleAnimation();
                scaleXAnimation.From = 1.0;
                scaleXAnimation.To = 1.3;
                scaleXAnimation.Duration = TimeSpan.FromSeconds(0.3);

                var scaleYAnimation = new DoubleAnimation();
                scaleYAnimation.From = 1.0;
                scaleYAnimation.To = 1.3;
                scaleYAnimation.Duration = TimeSpan.FromSeconds(0.3);

                // 像素风格的透明度动画
                var opacityAnimation = new DoubleAnimation();
                opacityAnimation.From = 1.0;
                opacityAnimation.To = 0.6;
                opacityAnimation.Duration = TimeSpan.FromSeconds(0.3);

                // 应用动画
                var scaleTransform = ((TransformGroup)appIcon.RenderTransform).Children[1] as ScaleTransform;
                if (scaleTransform != null)
                {
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleXAnimation);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleYAnimation);
                    Console.WriteLine("Applied scale animations");
                }

                appIcon.BeginAnimation(OpacityProperty, opacityAnimation);
                Console.WriteLine("Applied opacity animation");

                // 自动恢复动画（像素风格）
                Task.Delay(600).ContinueWith(_ =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        // 恢复比例
                        var resetScaleX = new DoubleAnimation();
                        resetScaleX.From = 1.3;
                        resetScaleX.To = 1.0;
                        resetScaleX.Duration = TimeSpan.FromSeconds(0.3);

                        var resetScaleY = new DoubleAnimation();
                        resetScaleY.From = 1.3;
                        resetScaleY.To = 1.0;
                        resetScaleY.Duration = TimeSpan.FromSeconds(0.3);

                        // 恢复透明度
                        var resetOpacity = new DoubleAnimation();
                        resetOpacity.From = 0.6;
                        resetOpacity.To = 1.0;
                        resetOpacity.Duration = TimeSpan.FromSeconds(0.3);

                        if (scaleTransform != null)
                        {
                            scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, resetScaleX);
                            scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, resetScaleY);
                        }

                        appIcon.BeginAnimation(OpacityProperty, resetOpacity);
                        Console.WriteLine("Applied reset animations");
                    });
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error playing app switch animation: {ex.Message}");
                Console.WriteLine($"Stack trace: {ex.StackTrace}");
            }
        }



        // 显示应用切换效果文字
        private void ShowAppSwitchEffect(string appName)
        {
            // Sets the caption, raises AppSwitchEffect above its siblings and centres it with a
            // translate. It then fades it in from 0 to 1 while scaling from 0.8 to 1.2 over 0.5 s.
            // After 1.2 s it hides the caption, matching the delay before the launch in
            // App_MouseDown.
            try
            {
                Console.WriteLine("ShowAppSwitchEffect called");
                AppSwitchEffectText.Text = "切换到 " + appName + "...";
                Console.WriteLine($"Effect text set to: {AppSwitchEffectText.Text}");
                
                // 确保动画效果显示在最上层
                Panel.SetZIndex(AppSwitchEffect, 9999);
                Console.WriteLine("AppSwitchEffect z-index set to 9999");
                
                // 计算窗口的中心位置
                double windowWidth = ActualWidth;
                double windowHeight = ActualHeight;
                
                // 获取动画容器的实际大小
                double effectWidth = AppSwitchEffect.Width;
                double effectHeight = AppSwitchEffect.Height;
                
                // 计算动画容器的绝对屏幕中心位置
                double centerX = (windowWidth - effectWidth) / 2;
                // Example: a 350×350 window and a 200×80 effect give an offset of ((350 - 200) /
                // 2, (350 - 80) / 2) = (75, 135).
                double centerY = (windowHeight - effectHeight) / 2;
                
                // 创建变换组
                var transformGroup = new TransformGroup();
                transformGroup.Children.Add(new TranslateTransform(centerX, centerY));
                transformGroup.Children.Add(new ScaleTransform(1, 1));
                AppSwitchEffect.RenderTransformOrigin = new Point(0.5, 0.5);
                AppSwitchEffect.RenderTransform = transformGroup;
                Console.WriteLine($"AppSwitchEffect positioned at: X={centerX}, Y={centerY}");
                
                // 显示效果文字
                AppSwitchEffect.Visibility = Visibility.Visible;
                // Local opacity 0 and the scale of 1 set above are the base values. Animations
                // with FillBehavior.Stop return to them when they end.
                AppSwitchEffect.Opacity = 0;
                Console.WriteLine("AppSwitchEffect visibility set to Visible");

                // 像素风格的淡入动画
                var opacityInAnimation = new DoubleAnimation
                {
                    From = 0.0,
                    To = 1.0,
                    Duration = TimeSpan.FromSeconds(0.5),
                    FillBehavior = FillBehavior.Stop
                };

                // 像素风格的缩放动画（带弹性效果）
                var scaleXAnimation = new DoubleAnimation
                {
                    From = 0.8,
                    To = 1.2,
                    Duration = TimeSpan.FromSeconds(0.5),
                    FillBehavior = FillBehavior.Stop
                };

                var scaleYAnimation = new DoubleAnimation
                {
                    From = 0.8,
                    To = 1.2,
                    Duration = TimeSpan.FromSeconds(0.5),
                    FillBehavior = FillBehavior.Stop
                };

                // 文字存在动画（0.5秒后开始）
                var opacityExistAnimation = new DoubleAnimation
                {
                    From = 1.0,
                    To = 0.0,
                    Duration = TimeSpan.FromSeconds(0.7),
                    BeginTime = TimeSpan.FromSeconds(0.5),
                    FillBehavior = FillBehavior.Stop
                };

                // 应用动画
                AppSwitchEffect.BeginAnimation(OpacityProperty, opacityInAnimation);
                Console.WriteLine("Applied opacityInAnimation");

                // The group assigned above is read back through this pattern match to reach the
                // scale at index 1.
                if (AppSwitchEffect.RenderTransform is TransformGroup transformGroup2)
                {
                    var scaleTransform = transformGroup2.Children[1] as ScaleTransform;
                    if (scaleTransform != null)
                    {
                        scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleXAnimation);
                        scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleYAnimation);
                        Console.WriteLine("Applied scaleAnimations");
                    }
                }

                // 1.2秒后隐藏文字（像素风格）
                Task.Delay(1200).ContinueWith(_ =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        AppSwitchEffect.Visibility = Visibility.Hidden;
                        Console.WriteLine("AppSwitchEffect visibility set to Hidden");
                    });
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error showing app switch effect: {ex.Message}");
                Console.WriteLine($"Stack trace: {ex.StackTrace}");
                System.Windows.MessageBox.Show($"动画错误: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
