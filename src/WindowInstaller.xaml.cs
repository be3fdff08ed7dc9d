/*
 * Installs or uninstalls the [π Touch Designer] package by running a bundled msiexec silently on a
 * worker thread. The constructor refuses to go on if either product process is running or a
 * bundled file is missing. It then picks install or uninstall mode from whether the product's
 * startup executable already exists, and wires only the matching panel and timer handler. A click
 * sets the shared status to DOING, starts a 10 ms DispatcherTimer that slides a progress bar, and
 * starts a background thread that runs msiexec and writes a log. The thread sets SUCCESS or FAIL,
 * which the timer polls to show the result, and closing is refused while the status is DOING.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Security.AccessControl;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace DorraRex
{
    /// <summary>
    /// WindowInstaller.xaml 的交互逻辑
    /// </summary>
    public partial class WindowInstaller : Window
    {
        public WindowInstaller()
        {
            // Either running process blocks both install and uninstall; the window closes before
            // InitializeComponent, so none of the controls or handlers below are set up.
            if (System.Diagnostics.Process.GetProcessesByName("DrasaLiaStartup").Length != 0 || System.Diagnostics.Process.GetProcessesByName("DrasaLiaDesign").Length != 0)
            {
                MessageBox.Show("[π Touch Designer]正在在运行中，不可安装或卸载！    ", "无法安装/ 卸载[π Touch Designer]！", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                this.Close();
                return;
            }
            else if (!File.Exists(msiExecFile) || !File.Exists(designMSI))
            {
                MessageBox.Show("[π Touch Designer]安装包缺失某些文件，无法进行安装或卸载！    ", "安装包不完整！", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                this.Close();
                return;
            }
            InitializeComponent();
            this.Closing += WindowInstaller_Closing;
            this.gridContainer.MouseLeftButtonDown += GridContainer_MouseLeftButtonDown;

            this.imgMinWindow.MouseLeftButtonDown += Button_MouseLeftButtonDown;
            this.imgMinWindow.MouseLeftButtonUp += ImgMinWindow_MouseLeftButtonUp;

            this.imgCloseWindow.MouseLeftButtonDown += Button_MouseLeftButtonDown;
            this.imgCloseWindow.MouseLeftButtonUp += ImgCloseWindow_MouseLeftButtonUp;

            // The timer is created stopped; the same instance is reused later with a 1500 ms
            // interval as the delay before closing after success.
            this.progressTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(10.0)
            };

            // The mode depends only on whether DrasaLiaStartup.exe exists under Program Files\π
            // Touch Designer, not on a query to Windows Installer; exactly one tick handler is
            // attached, so the shared animation fields drive only one progress bar.
            bool bInstalled = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "π Touch Designer", "DrasaLiaStartup.exe"));
            if (bInstalled)
            {
                System.Windows.Media.ImageSource imgIcon = new BitmapImage(new Uri("uninstall.ico", UriKind.Relative));
                this.Icon = imgIcon;
                this.imageIcon.Source = imgIcon;
                this.labelTitle.Content = "[π Touch Designer] 卸载";

                this.panelInstall.Visibility = Visibility.Hidden;
                this.panelUninstall.Visibility = Visibility.Visible;

                // Only the visible panel gets click handlers: the press is marked handled and the
                // release starts the work.
                this.panelUninstall.MouseLeftButtonDown += Button_MouseLeftButtonDown;
                this.panelUninstall.MouseLeftButtonUp += PanelUninstall_MouseLeftButtonUp;
                this.progressTimer.Tick += this.UninstallingTimer_Tick;
            }
            else
            {
                this.panelInstall.MouseLeftButtonDown += Button_MouseLeftButtonDown;
                this.panelInstall.MouseLeftButtonUp += PanelInstall_MouseLeftButtonUp;

                this.progressTimer.Tick += this.InstallingTimer_Tick;
            }
            this.ShowInTaskbar = true;
        }

        /// <summary>
        /// Marks the routed press as handled so it stops bubbling; otherwise a press on an image or
        /// panel would also reach handlers on enclosing elements, such as the container's drag.
        /// </summary>
        private void Button_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void GridContainer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove lets the user move the window by pressing on the container anywhere the
            // handlers above have not already handled the press.
            this.DragMove();
        }

        private void ImgCloseWindow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Close passes through WindowInstaller_Closing, so this click has no effect while an
            // install or uninstall is running.
            this.Close();
        }

        private void ImgMinWindow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        //0、1641、3010 为成功（后两者需要重启），其余为 Windows Installer 的错误代码
        private static void ThrowIfInstallerFailed(int exitCode)
        {
            // Any other code becomes a Win32Exception carrying the system text for that code;
            // Installing and Uninstalling catch it, set FAIL and log it. Example: 3010 returns
            // quietly, 1602 throws.
            if (exitCode != 0 && exitCode != 1641 && exitCode != 3010)
            {
                throw new Win32Exception(exitCode);
            }
        }

        private void Installing()
        {
            // The log is overwritten on each run and closed only in the finally block, so every
            // path ends with a final success or failure line.
            StreamWriter sw = new StreamWriter("install-log.txt", false);
            sw.WriteLine(string.Format(@"{0:yyyy-MM-dd HH:mm:ss}", DateTime.Now) + "：正在安装[π Touch Designer]……\n");

            try
            {
                //msiexec.exe引用Component-1.src，重命名，安装完毕，再重命名回来，避免每次重新安装的时候重复下载导致引用失败的情况
                File.Move(this.msiExecFile, this.msiExecFile.Replace("Component-1.src", "msiexec.exe"));
                this.msiExecFile = this.msiExecFile.Replace("Component-1.src", "msiexec.exe");
                // /i installs the package and /qn keeps it silent; the package path is
                // concatenated without quotes, and the relative value has no spaces.
                System.Diagnostics.Process installerProcess = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(this.msiExecFile, "/i " + this.designMSI + " /qn")
                {
                    CreateNoWindow = true,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                });
                // This blocks the worker thread, not the UI thread, so the timer keeps animating
                // while msiexec runs.
                installerProcess.WaitForExit();
                int exitCode = installerProcess.ExitCode;
                installerProcess.Close();
                installerProcess.Dispose();
                // The permission step below is reached only after a success code; a failing code
                // jumps straight to the outer catch.
                ThrowIfInstallerFailed(exitCode);

                try
                {
                    // Grants ReadAndExecute to Everyone and Users on the install folder, inherited
                    // by its subfolders and files; a failure here is logged as a warning but does
                    // not change the result to FAIL.
                    DirectoryInfo dInfo = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\π Touch Designer");
                    DirectorySecurity dSecurity = dInfo.GetAccessControl(AccessControlSections.All);
                    InheritanceFlags iFlags = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                    FileSystemAccessRule everyoneRule = new FileSystemAccessRule("Everyone", FileSystemRights.ReadAndExecute, iFlags, PropagationFlags.None, AccessControlType.Allow);
                    FileSystemAccessRule usersRule = new FileSystemAccessRule("Users", FileSystemRights.ReadAndExecute, iFlags, PropagationFlags.None, AccessControlType.Allow);
                    // With Add, a matching existing rule is merged rather than duplicated; the out
                    // flag that reports whether anything changed is discarded.
                    dSecurity.ModifyAccessRule(AccessControlModification.Add, everyoneRule, out _);
                    dSecurity.ModifyAccessRule(AccessControlModification.Add, usersRule, out _);
                    dInfo.SetAccessControl(dSecurity);
                }
                catch (Exception ex)
                {
                    sw.WriteLine(string.Format(@"{0:yyyy-MM-dd HH:mm:ss}", DateTime.Now) + "：异常警告！");
                    if (ex.Message != null)
                    {
                        sw.WriteLine("Message: " + ex.Message);
                    }
                    if (ex.Source != null)
                    {
                        sw.WriteLine("Source: " + ex.Source);
                    }
                    if (ex.StackTrace != null)
                    {
                        sw.WriteLine("StackTrace: " + ex.StackTrace.Trim());
                    }
                    if (ex.TargetSite != null)
                    {
                        sw.WriteLine("TargetSite: " + ex.TargetSite.ToString());
                    }
                    sw.WriteLine();
                }
                // Success depends only on msiexec's exit code, whatever happened in the permission
                // step.
                this.m_status = STATUS.SUCCESS;
            }
            catch (Exception ex)
            {
                // m_status is written here on the worker thread and read by the timer on the UI
                // thread, which picks up the change on its next tick.
                this.m_status = STATUS.FAIL;
                sw.WriteLine(string.Format(@"{0:yyyy-MM-dd HH:mm:ss}", DateTime.Now) + "：异常警告！");
                if (ex.Message != null)
                {
                    sw.WriteLine("Message: " + ex.Message);
                }
                if (ex.Source != null)
                {
                    sw.WriteLine("Source: " + ex.Source);
                }
                if (ex.StackTrace != null)
                {
                    sw.WriteLine("StackTrace: " + ex.StackTrace.Trim());
                }
                if (ex.TargetSite != null)
                {
                    sw.WriteLine("TargetSite: " + ex.TargetSite.ToString());
                }
                sw.WriteLine();
            }
            finally
            {
                // Renames the file back to Component-1.src so that the constructor's existence
                // check and the next run find it under its packaged name.
                File.Move(this.msiExecFile, this.msiExecFile.Replace("msiexec.exe", "Component-1.src"));

                if (this.m_status != STATUS.SUCCESS)
                {
                    sw.WriteLine(string.Format(@"{0:yyyy-MM-dd HH:mm:ss}", DateTime.Now) + "：[π Touch Designer]安装失败！");
                }
                else
                {
                    sw.WriteLine(string.Format(@"{0:yyyy-MM-dd HH:mm:ss}", DateTime.Now) + "：[π Touch Designer]安装成功。");
                }
                sw.Close();
            }
        }

        /// <summary>
        /// Runs every 10 ms on the UI thread. It slides the bar while work runs, and keeps sliding
        /// after success until 300 ticks have passed. On FAIL it stops at once and reports; on
        /// success, once the minimum is reached, it shows completion.
        /// </summary>
        private void InstallingTimer_Tick(object sender, EventArgs e)
        {
            if (this.m_status == STATUS.EXIT)
            {
                this.progressTimer.Stop();
                this.Close();
                return;
            }
            // currentSteps counts every tick since the click, so even a quick success keeps the
            // animation going until tick 300, roughly 3 s.
            this.currentSteps++;

            if (this.m_status != STATUS.FAIL && (this.m_status != STATUS.SUCCESS || this.currentSteps < this.maxSteps))
            {
                // The left margin bounces between 2 and 254 in steps of 4: from 2 it takes 63
                // ticks to reach 254 (2 + 63 × 4), direction flips to −1, and 63 more ticks bring
                // it back to 2.
                this.currentMargin += this.stepMargin * this.direction;
                this.progressInstall.Margin = new Thickness(this.currentMargin, 1.0, 0.0, 1.5);
                if (this.currentMargin >= this.maxMargin)
                {
                    this.direction = -1;
                    return;
                }
                else if (this.currentMargin <= this.minMargin)
                {
                    this.direction = 1;
                    return;
                }
            }
            else
            {
                this.progressTimer.Stop();
                if (this.m_status != STATUS.SUCCESS)
                {
                    this.labelDuringInstall.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                    this.labelDuringInstall.Content = "安装失败！";
                    this.progressInstall.Visibility = Visibility.Hidden;

                    MessageBox.Show("[π Touch Designer]安装失败！ \r\n具体原因，请查看日志文件install-log.txt。    ", "安装失败！", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    this.Close();
                    return;
                }
                this.labelDuringInstall.Content = "安装完成";
                // Snaps the bar to the left edge and widens it to 352 to show the finished state
                // instead of the sliding block.
                this.progressInstall.Margin = new Thickness(this.minMargin, 1.0, 0.0, 1.5);
                this.progressInstall.Width = 352;

                // With EXIT and a 1500 ms interval, the next tick 1.5 s later takes the first
                // branch and closes the window; Closing allows this because the status is no
                // longer DOING.
                this.m_status = STATUS.EXIT;
                this.progressTimer.Interval = TimeSpan.FromMilliseconds(1500.0);
                this.progressTimer.Start();
            }
        }

        private void PanelInstall_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // DOING is set before the thread starts, so close requests are refused from the first
            // moment; hiding the panel prevents a second click from starting another run.
            this.m_status = STATUS.DOING;
            this.panelInstall.Visibility = Visibility.Hidden;
            this.panelDuringInstall.Visibility = Visibility.Visible;
            this.progressTimer.Start();

            // As a background thread it does not keep the process alive once the application
            // exits.
            Thread thread = new Thread(Installing)
            {
                IsBackground = true
            };
            thread.Start();
        }

        private void PanelUninstall_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Same sequence as the install click, using the uninstall panel and worker.
            this.m_status = STATUS.DOING;
            this.panelUninstall.Visibility = Visibility.Hidden;
            this.panelDuringUninstall.Visibility = Visibility.Visible;
            this.progressTimer.Start();

            Thread thread = new Thread(Uninstalling)
            {
                IsBackground = true
            };
            thread.Start();
        }

        private void Uninstalling()
        {
            // The uninstall log goes to uninstall-log.txt in the current directory and is
            // overwritten on each run.
            StreamWriter sw = new StreamWriter("uninstall-log.txt", false);
            sw.WriteLine(string.Format(@"{0:yyyy-MM-dd HH:mm:ss}", DateTime.Now) + "：正在卸载[π Touch Designer]……\n");

            try
            {
                //msiexec.exe引用Component-1.src，重命名，安装完毕，再重命名回来，避免每次重新安装的时候重复下载导致引用失败的情况
                File.Move(this.msiExecFile, this.msiExecFile.Replace("Component-1.src", "msiexec.exe"));
                this.msiExecFile = this.msiExecFile.Replace("Component-1.src", "msiexec.exe");
                // /x removes the product identified by the fixed GUID instead of a package file,
                // silently with /qn, so designMSI is not used on this path.
                System.Diagnostics.Process uninstallerProcess = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(this.msiExecFile, "/x {3A35A821-CD97-4F29-B4EB-C5C7F90388BC} /qn")
                {
                    CreateNoWindow = true,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                });

                uninstallerProcess.WaitForExit();
                int exitCode = uninstallerProcess.ExitCode;
                uninstallerProcess.Close();
                uninstallerProcess.Dispose();
                ThrowIfInstallerFailed(exitCode);

                try
                {
                    // After a successful uninstall the folder is deleted recursively; any failure
                    // is swallowed, so the result stays SUCCESS.
                    Directory.Delete(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\π Touch Designer", true);
                }
                catch
                {
                }
                this.m_status = STATUS.SUCCESS;
            }
            catch (Exception ex)
            {
                this.m_status = STATUS.FAIL;
                sw.WriteLine(string.Format(@"{0:yyyy-MM-dd HH:mm:ss}", DateTime.Now) + "：异常警告！");
                if (ex.Message != null)
                {
                    sw.WriteLine("Message: " + ex.Message);
                }
                if (ex.Source != null)
                {
                    sw.WriteLine("Source: " + ex.Source);
                }
                if (ex.StackTrace != null)
                {
                    sw.WriteLine("StackTrace: " + ex.StackTrace.Trim());
                }
                if (ex.TargetSite != null)
                {
                    sw.WriteLine("TargetSite: " + ex.TargetSite.ToString());
                }
                sw.WriteLine();
            }
            finally
            {
                //msiexec.exe引用Component-1.src，重命名，卸载完毕，再重命名回来，避免每次重新安装的时候重复下载导致引用失败的情况
                File.Move(this.msiExecFile, this.msiExecFile.Replace("msiexec.exe", "Component-1.src"));

                if (this.m_status != STATUS.SUCCESS)
                {
                    sw.WriteLine(string.Format(@"{0:yyyy-MM-dd HH:mm:ss}", DateTime.Now) + "：[π Touch Designer]卸载失败！");
                }
                else
                {
                    sw.WriteLine(string.Format(@"{0:yyyy-MM-dd HH:mm:ss}", DateTime.Now) + "：[π Touch Designer]卸载成功。");
                }
                sw.Close();
            }
        }

        /// <summary>
        /// Same logic as InstallingTimer_Tick, driving progressUninstall and labelDuringUninstall
        /// with the same margins, 300-tick minimum and 1.5 s close delay.
        /// </summary>
        private void UninstallingTimer_Tick(object sender, EventArgs e)
        {
            if (this.m_status == STATUS.EXIT)
            {
                this.progressTimer.Stop();
                this.Close();
                return;
            }
            this.currentSteps++;

            if (this.m_status != STATUS.FAIL && (this.m_status != STATUS.SUCCESS || this.currentSteps < this.maxSteps))
            {
                this.currentMargin += this.stepMargin * this.direction;
                this.progressUninstall.Margin = new Thickness(this.currentMargin, 1.0, 0.0, 1.5);
                if (this.currentMargin >= this.maxMargin)
                {
                    this.direction = -1;
                    return;
                }
                else if (this.currentMargin <= this.minMargin)
                {
                    this.direction = 1;
                    return;
                }
            }
            else
            {
                this.progressTimer.Stop();
                if (this.m_status != STATUS.SUCCESS)
                {
                    this.labelDuringUninstall.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                    this.labelDuringUninstall.Content = "卸载失败！";
                    this.progressUninstall.Visibility = Visibility.Hidden;

                    MessageBox.Show("[π Touch Designer]卸载失败！ \r\n具体原因，请查看日志文件uninstall-log.txt。    ", "卸载失败！", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    this.Close();
                    return;
                }
                this.labelDuringUninstall.Content = "卸载完成";
                this.progressUninstall.Margin = new Thickness(this.minMargin, 1.0, 0.0, 1.5);
                this.progressUninstall.Width = 352;

                this.m_status = STATUS.EXIT;
                this.progressTimer.Interval = TimeSpan.FromMilliseconds(1500.0);
                this.progressTimer.Start();
            }
        }

        /// <summary>
        /// Cancels every close request, whether from the title images or the system, while work is
        /// running; READY, SUCCESS, FAIL and EXIT all allow closing.
        /// </summary>
        private void WindowInstaller_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = this.m_status == STATUS.DOING;
        }

        /// <summary>
        /// Shared between the worker thread, which sets SUCCESS or FAIL, and the UI handlers, which
        /// set DOING and EXIT.
        /// </summary>
        private STATUS m_status = STATUS.READY;
        /// <summary>
        /// Not readonly because the worker rewrites it to the renamed msiexec.exe path; both
        /// component paths are relative to the current directory.
        /// </summary>
        private string msiExecFile = @"Components\Component-1.src";
        private readonly string designMSI = @"Components\Component-2.src";

        private readonly DispatcherTimer progressTimer;
        /// <summary>
        /// currentMargin is the bar's left margin, kept within minMargin and maxMargin and moved by
        /// stepMargin per tick in the sign given by direction, which is +1 or −1.
        /// </summary>
        private double currentMargin = 2.0;
        private readonly double minMargin = 2.0;
        private readonly double maxMargin = 254.0;
        private readonly double stepMargin = 4.0;
        private int direction = 1;
        private int currentSteps = 0;
        /// <summary>
        /// Minimum number of ticks before success is shown; at 10 ms per tick this is about 3 s.
        /// </summary>
        private readonly int maxSteps = 300;

        /// <summary>
        /// Lifecycle: READY, then DOING on click, then SUCCESS or FAIL from the worker, then EXIT
        /// for one delayed tick after a success; FAIL closes directly after its message box.
        /// </summary>
        private enum STATUS
        {
            READY = 0,
            DOING = 1,
            SUCCESS = 2,
            FAIL = 3,
            EXIT = 4
        }
    }
}
