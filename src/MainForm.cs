/*
 * Runs a docked toolbar at the bottom of the primary screen that shows one button per top-level
 * window and a live copy of the shell's notification area. A startup task restores the saved
 * buttons. It then adds running processes that have a main window title and matching top-level
 * windows. After that it starts WMI process start and stop watchers, a UI Automation window-opened
 * handler and a timer that prunes dead windows and refreshes titles. Every path that changes
 * taskbarButtons holds accessTaskbarButtons, and control changes go through Invoke. Dragging a
 * label removes its button, floats a picture of it and reinserts it where it is dropped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Management;
using System.Text;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Automation;
using ShellLib;
using TinyTaskbar.Properties;

namespace TinyTaskbar
{
    public class MainForm : ApplicationDesktopToolbar
    {
        /// <summary>
        /// Standard Win32 resource id of the stock application icon, passed to LoadIcon as
        /// GetWindowIcon's last fallback.
        /// </summary>
        private const int IDI_APPLICATION = 32512;

        /// <summary>
        /// Width of one button slot in pixels, spacing included. Button i sits at x = 4 + i *
        /// buttonWidth and is buttonWidth - ButtonSpacing wide. It starts at the maximum and
        /// UpdateTaskbarButtonWidth shrinks or grows it.
        /// </summary>
        private int buttonWidth = Settings.Default.ButtonMaxWidth;
        private UserSettings userSettings = new UserSettings();
        /// <summary>
        /// Buttons in display order; a position in this list is the button number used by every
        /// method. It is read and changed under accessTaskbarButtons.
        /// </summary>
        private List<TaskbarButton> taskbarButtons = new List<TaskbarButton>();
        /// <summary>
        /// Pixels available to the button row. The constructor guesses Width - 100;
        /// RefreshSystrayProc replaces it with Width minus the measured tray width minus 10.
        /// </summary>
        private int buttonAreaWidth;
        /// <summary>
        /// List position of the dark button, or -1 for none. InsertTaskbarButton and
        /// RemoveTaskbarButton shift it so it keeps pointing at the same button.
        /// </summary>
        private int highlightedButtonNr = -1;
        /// <summary>
        /// Position of the label (28) and the icon (29) inside each Button's Controls collection.
        /// AddTaskbarButton sets them as it adds the children: the label goes first, so they come
        /// out 0 and 1.
        /// </summary>
        private int buttonLabelControlNr = 0;
        private int buttonIconControlNr = 0;
        /// <summary>
        /// Native handle of the control under the cursor at the left press; StartDragging matches
        /// it against each button's label handle.
        /// </summary>
        private IntPtr handleWindowUnderMouse = IntPtr.Zero;
        private TaskbarButton draggedTaskbarButton = null;
        /// <summary>
        /// Set on the first left press on a label and cleared on release. While set, label and
        /// drag-form moves are tracked.
        /// </summary>
        private bool isLeftMousebuttonDown = false;
        /// <summary>
        /// Keeps further mouse moves from starting a second drag until EndDragging resets it.
        /// </summary>
        private bool isDraggingStarted = false;
        private Form dragForm = null;
        private Bitmap dragFormBitmap = null;
        /// <summary>
        /// Cursor position at the press, in the label's client coordinates.
        /// </summary>
        private Point dragStartMousePos;
        private PictureBox systrayBox;
        /// <summary>
        /// Left edge and width of the non-black strip cut out of the tray capture, recomputed on
        /// each tray refresh.
        /// </summary>
        private int systrayBitmapLeft = 0;
        private int systrayBitmapWidth = 0;
        /// <summary>
        /// Notification-area window inside the shell tray; it stays zero if either window is not
        /// found, and then no tray copy is made.
        /// </summary>
        private IntPtr hTrayNotifyWnd = IntPtr.Zero;
        private System.Threading.Timer refreshSystray;
        private System.Threading.Timer checkButtons;
        private ManagementEventWatcher watchProcessStarted;
        private ManagementEventWatcher watchProcessStopped;
        /// <summary>
        /// Reset while a process-start task is polling. OnWindowOpened waits on it, so a window
        /// belonging to that process is usually already listed by then and gets skipped.
        /// </summary>
        private ManualResetEvent handlingNewProcess = new ManualResetEvent(true);
        private object accessTaskbarButtons = new object();

        private IContainer components = null;
        private ContextMenuStrip MainContextMenu;
        private ToolStripMenuItem applicationExit;
        private ContextMenuStrip TaskbarButtonContextMenu;
        private ToolStripMenuItem TaskbarButtonMenuItemQuit;

        /// <summary>
        /// Docks the form at the bottom with the configured height and the full working-area width.
        /// InitializeComponent must run first because the menu item renamed here is created there.
        /// </summary>
        public MainForm()
        {
            // Turned off because the background tasks and timers touch some controls directly
            // rather than through Invoke; what changes the shown buttons and tray image goes through it.
            Control.CheckForIllegalCrossThreadCalls = false;
            InitializeComponent();
            Edge = AppBarEdges.Bottom;
            Height = Settings.Default.TaskbarHeight;
            Width = Screen.PrimaryScreen.WorkingArea.Width;
            buttonAreaWidth = Width - 100;
            MainContextMenu.Items[0].Text = Settings.Default.ContextMenuExitText;
        }

        /// <summary>
        /// Startup runs on a task: it holds the lock for the whole initial scan while every button
        /// it adds reaches the UI thread through Invoke.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            Task.Run(() =>
            {
                // Creates the tray picture box and starts its timer before any button exists.
                GetSystrayArea();
                lock (accessTaskbarButtons)
                {
                    // Saved entries come back in their saved order. An entry with process id 0 was
                    // a window-handle button. AddTaskbarButton rejects a process that no longer
                    // exists or a handle with an empty title.
                    if (userSettings.SavedButtonInfos != null)
                    {
                        foreach ((int ProcessId, int WindowHandle) stored in userSettings.SavedButtonInfos)
                        {
                            if (stored.ProcessId != 0)
                            {
                                AddTaskbarButton(stored.ProcessId);
                            }
                            else
                            {
                                AddTaskbarButton((IntPtr)stored.WindowHandle);
                            }
                        }
                    }
                    else
                    {
                        userSettings.SavedButtonInfos = new List<(int ProcessId, int WindowHandle)>();
                    }
                    // The inner loop leaves i equal to Count only when no button has this process
                    // id. Only then is the process added, so restored processes are not doubled.
                    foreach (Process process in Process.GetProcesses())
                    {
                        if (IsTaskbarButtonToShow(process))
                        {
                            int i = 0;
                            foreach (TaskbarButton button in taskbarButtons)
                            {
                                if (button.ProcessId == process.Id)
                                {
                                    break;
                                }
                                i++;
                            }
                            if (i == taskbarButtons.Count)
                            {
                                AddTaskbarButton(process.Id);
                            }
                        }
                    }
                    // EnumWindowsForTaskbar calls AddTaskbarButton without taking the lock itself;
                    // it is only safe because this call sits inside the lock.
                    NativeMethods.EnumWindows(EnumWindowsForTaskbar, IntPtr.Zero);
                }
                // The watchers and the automation handler start only after the initial list is
                // built. Their events rely on the duplicate checks in the handlers.
                watchProcessStarted = new ManagementEventWatcher(new WqlEventQuery(Settings.Default.ProcessStartQuery));
                watchProcessStarted.EventArrived += NewProcessEventHandler;
                watchProcessStarted.Start();
                watchProcessStopped = new ManagementEventWatcher(new WqlEventQuery(Settings.Default.ProcessStopQuery));
                watchProcessStopped.EventArrived += StopProcessEventHandler;
                watchProcessStopped.Start();
                Automation.AddAutomationEventHandler(WindowPattern.WindowOpenedEvent, AutomationElement.RootElement, TreeScope.Children, OnWindowOpened);
                // First check after 1 s, then every 1.5 s.
                checkButtons = new System.Threading.Timer(CheckButtonsProc, null, 1000, 1500);
            });
        }

        /// <summary>
        /// The sender is the clicked label; FindButtonByHandle turns its handle into a list
        /// position on the UI thread while the task holds the lock.
        /// </summary>
        private void ButtonLabel_Click(object sender, EventArgs eventArgs)
        {
            if (((MouseEventArgs)eventArgs).Button == MouseButtons.Left)
            {
                // The lock is taken by a task: a task that holds it can be waiting on Invoke, which
                // needs this thread.
                Task.Run(() =>
                {
                    lock (accessTaskbarButtons)
                    {
                        Invoke((MethodInvoker)(() => SetButtonHighlighted(FindButtonByHandle(((Control)sender).Handle, buttonLabelControlNr))));
                    }
                });
            }
        }

        /// <summary>
        /// Same as ButtonLabel_Click, but matches the icon child of each button.
        /// </summary>
        private void ButtonIcon_Click(object sender, EventArgs eventArgs)
        {
            if (((MouseEventArgs)eventArgs).Button == MouseButtons.Left)
            {
                // The lock is taken by a task: a task that holds it can be waiting on Invoke, which
                // needs this thread.
                Task.Run(() =>
                {
                    lock (accessTaskbarButtons)
                    {
                        Invoke((MethodInvoker)(() => SetButtonHighlighted(FindButtonByHandle(((Control)sender).Handle, buttonIconControlNr))));
                    }
                });
            }
        }

        /// <summary>
        /// Stops both timers, the process watchers and the automation handlers before saving, so no
        /// further event changes the list while it is being written. It then stores each button's
        /// process id and handle in display order.
        /// </summary>
        private void ExitApplication_Click(object sender, EventArgs e)
        {
            if (refreshSystray != null)
            {
                refreshSystray.Change(int.MaxValue, int.MaxValue);
            }
            if (checkButtons != null)
            {
                checkButtons.Change(int.MaxValue, int.MaxValue);
            }
            if (watchProcessStarted != null)
            {
                watchProcessStarted.Stop();
            }
            if (watchProcessStopped != null)
            {
                watchProcessStopped.Stop();
            }
            Automation.RemoveAllEventHandlers();
            // Rebuilt from the live list. A process-based button stores its pid, and a
            // window-handle button stores pid 0, which Load uses to choose how to restore it.
            userSettings.SavedButtonInfos.Clear();
            foreach (TaskbarButton btn in taskbarButtons)
            {
                userSettings.SavedButtonInfos.Add((btn.ProcessId, (int)btn.WindowHandle));
            }
            userSettings.Save();
            Close();
        }

        /// <summary>
        /// SourceControl is the label or icon the menu was opened on; its type decides which child
        /// index to match. Its handle is read here on the UI thread before the task starts.
        /// </summary>
        private void TaskbarButtonMenuItemQuit_Click(object sender, EventArgs e)
        {
            int btnNr = 0;
            if (((ContextMenuStrip)((ToolStripItem)sender).Owner).SourceControl.GetType() == typeof(Label))
            {
                btnNr = buttonLabelControlNr;
            }
            if (((ContextMenuStrip)((ToolStripItem)sender).Owner).SourceControl.GetType() == typeof(PictureBox))
            {
                btnNr = buttonIconControlNr;
            }
            IntPtr sourceHandle = ((ContextMenuStrip)((ToolStripItem)sender).Owner).SourceControl.Handle;
            Task.Run(() =>
            {
                lock (accessTaskbarButtons)
                {
                    int i = FindButtonByHandle(sourceHandle, btnNr);
                    // FindButtonByHandle returns Count when nothing matches, so this check skips
                    // the send. WM_CLOSE only asks the window to close. The button goes later,
                    // through the stop watcher or CheckButtonsProc.
                    if (i < taskbarButtons.Count)
                    {
                        NativeMethods.SendMessage(taskbarButtons[i].WindowHandle, NativeMethods.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                    }
                }
            });
        }

        private void ButtonLabel_MouseDown(object notUsed, MouseEventArgs eventArgs)
        {
            // Only the first left press is recorded, so a second press during a drag does not
            // overwrite the start position.
            if ((eventArgs.Button == MouseButtons.Left) && !isLeftMousebuttonDown)
            {
                handleWindowUnderMouse = NativeMethods.WindowFromPoint(Cursor.Position);
                dragStartMousePos = eventArgs.Location;
                isLeftMousebuttonDown = true;
            }
        }

        private void ButtonLabel_MouseUp(object sender, MouseEventArgs e)
        {
            isLeftMousebuttonDown = false;
        }

        private void ButtonLabel_MouseMove(object notUsed, MouseEventArgs eventArgs)
        {
            if (isLeftMousebuttonDown && !isDraggingStarted)
            {
                // A drag starts once the cursor has moved more than 10 pixels horizontally from
                // the press point. Vertical movement is ignored.
                if (Math.Abs(dragStartMousePos.X - eventArgs.X) > 10)
                {
                    Task.Run(() => StartDragging());
                }
            }
        }

        /// <summary>
        /// If no label handle matches, btnNr ends at Count and nothing happens. Otherwise the whole
        /// toolbar is captured with PrintWindow and the button's slot is cropped into a bitmap 2
        /// pixels larger with a black frame. For example, button 2 with buttonWidth 150 is cut from
        /// x = 4 + 300 = 304. The button then leaves the list; its control is kept in
        /// draggedTaskbarButton for reinsertion.
        /// </summary>
        private void StartDragging()
        {
            int btnNr = 0;
            lock (accessTaskbarButtons)
            {
                foreach (TaskbarButton button in taskbarButtons)
                {
                    if (button.Button.Controls[buttonLabelControlNr].Handle == handleWindowUnderMouse)
                    {
                        draggedTaskbarButton = button;
                        break;
                    }
                    btnNr++;
                }
                if (btnNr < taskbarButtons.Count)
                {
                    isDraggingStarted = true;
                    Bitmap bmp = new Bitmap(Width, Height);
                    Graphics gg = Graphics.FromImage(bmp);
                    var hdcBitmap = gg.GetHdc();
                    NativeMethods.PrintWindow(Handle, hdcBitmap, 0);
                    gg.ReleaseHdc(hdcBitmap);
                    dragFormBitmap = new Bitmap(draggedTaskbarButton.Button.Width + 2, draggedTaskbarButton.Button.Height + 2);
                    Graphics g = Graphics.FromImage(dragFormBitmap);
                    g.DrawImage(bmp, 1, 1, new Rectangle(4 + (btnNr * buttonWidth), 0,
                       draggedTaskbarButton.Button.Width, draggedTaskbarButton.Button.Height), GraphicsUnit.Pixel);
                    g.DrawRectangle(Pens.Black, 0, 0, draggedTaskbarButton.Button.Width + 1, draggedTaskbarButton.Button.Height + 1);
                    RemoveTaskbarButton(btnNr);
                    Invoke((MethodInvoker)(() =>
                    {
                        // Centres the floating copy on the press x and keeps it from starting left
                        // of 0.
                        int x = dragStartMousePos.X - draggedTaskbarButton.Button.Width / 2;
                        if (x < 0)
                        {
                            x = 0;
                        }
                        dragForm = new Form
                        {
                            Location = new Point(x, Screen.PrimaryScreen.WorkingArea.Height - draggedTaskbarButton.Button.Height),
                            FormBorderStyle = FormBorderStyle.None,
                            StartPosition = FormStartPosition.Manual,
                            BackgroundImage = dragFormBitmap
                        };
                        dragForm.MouseMove += new MouseEventHandler(DragWin_MouseMove);
                        dragForm.MouseUp += new MouseEventHandler(DragWin_MouseUp);
                        // Capture sends the held button's moves and release to the floating form
                        // rather than to the label that was just removed.
                        NativeMethods.SetCapture(dragForm.Handle);
                        dragForm.Show();
                        dragForm.Size = new Size(draggedTaskbarButton.Button.Width + 2, draggedTaskbarButton.Button.Height + 2);
                    }));
                }
            }
        }

        private void DragWin_MouseUp(object sender, MouseEventArgs e)
        {
            Task.Run(() => EndDragging());
            isLeftMousebuttonDown = false;
        }

        /// <summary>
        /// The move is relative to the press position, so the form follows the cursor's offset. It
        /// is not moved further once its left edge would pass -40.
        /// </summary>
        private void DragWin_MouseMove(object sender, MouseEventArgs eventArgs)
        {
            if (isLeftMousebuttonDown)
            {
                int deltaX = eventArgs.X - dragStartMousePos.X;
                if (deltaX != 0)
                {
                    if ((dragForm.Location.X + deltaX) < -40)
                    {
                        deltaX = 0;
                    }
                    dragForm.Location = new Point(dragForm.Location.X + deltaX, dragForm.Location.Y);
                }
            }
        }

        /// <summary>
        /// Converts the drop x into a slot: newButtonNr = x / buttonWidth + 1. For example, x = 310
        /// with width 150 gives 2 + 1 = 3. Integer division turns a small negative x such as -30
        /// into 0 and so slot 1, hence the explicit case for x &lt; 0. The result is clamped to
        /// Count, and the same TaskbarButton object is reinserted.
        /// </summary>
        private void EndDragging()
        {
            dragForm.Close();
            lock (accessTaskbarButtons)
            {
                int newButtonNr = (dragForm.Location.X / buttonWidth) + 1;
                if (dragForm.Location.X < 0)
                {
                    newButtonNr = 0;
                }
                if (newButtonNr > taskbarButtons.Count)
                {
                    newButtonNr = taskbarButtons.Count;
                }
                InsertTaskbarButton(draggedTaskbarButton, newButtonNr);
            }
            isDraggingStarted = false;
        }

        /// <summary>
        /// Polls the new process for a main window title up to 30 times, 150 ms apart, about 4.5
        /// seconds in all. The task sets handlingNewProcess again however it ends, also when the
        /// process exits.
        /// </summary>
        private void NewProcessEventHandler(object sender, EventArrivedEventArgs eventArgs)
        {
            int processId = GetProcessId(eventArgs);
            Task.Run(() =>
            {
                handlingNewProcess.Reset();
                try
                {
                    for (int i = 0; i < 30; i++)
                    {
                        try
                        {
                            // GetProcessById throws once the process is gone. The return then
                            // skips adding, and finally still sets the event.
                            if (Process.GetProcessById(processId).MainWindowTitle.Length > 0)
                            {
                                break;
                            }
                        }
                        catch
                        {
                            return;
                        }
                        Thread.Sleep(150);
                    }
                    Thread.Sleep(300);
                    lock (accessTaskbarButtons)
                    {
                        // Returns false for a process without a title or one filtered out by
                        // IsTaskbarButtonToShow. A new button is always appended, so Count - 1 is
                        // the one to highlight and bring forward.
                        if (AddTaskbarButton(processId))
                        {
                            Invoke((MethodInvoker)(() => SetButtonHighlighted(taskbarButtons.Count - 1)));
                        }
                    }
                }
                finally
                {
                    handlingNewProcess.Set();
                }
            });
        }

        /// <summary>
        /// The sender is the element of the new top-level window. The task waits for any
        /// process-start polling to finish, then polls the window name the same way. It skips the
        /// window if a button already has its handle. Any failure, such as the window closing
        /// meanwhile, is swallowed.
        /// </summary>
        private void OnWindowOpened(object sender, AutomationEventArgs automationEventArgs)
        {
            Task.Run(() =>
            {
                try
                {
                    handlingNewProcess.WaitOne();
                    AutomationElement element = sender as AutomationElement;
                    if (element != null)
                    {
                        for (int i = 0; i < 30; i++)
                        {
                            if (element.Current.Name.Length > 0)
                            {
                                break;
                            }
                            Thread.Sleep(150);
                        }
                        Thread.Sleep(300);
                        lock (accessTaskbarButtons)
                        {
                            foreach (TaskbarButton button in taskbarButtons)
                            {
                                if (element.Current.NativeWindowHandle == (int)button.WindowHandle)
                                {
                                    return;
                                }
                            }
                            if (AddTaskbarButton((IntPtr)element.Current.NativeWindowHandle))
                            {
                                Invoke((MethodInvoker)(() => SetButtonHighlighted(taskbarButtons.Count - 1)));
                            }
                        }
                    }
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// A boxed int is taken as a process id; anything else is cast to IntPtr as a window
        /// handle. Process buttons store their pid; handle buttons keep pid 0, which later code
        /// uses to tell them apart. The label is made six maximum widths wide and clipped by the
        /// button, and it starts just right of the icon. The new button is appended at the end of
        /// the list.
        /// </summary>
        private bool AddTaskbarButton(object processIdOrWindowHandle)
        {
            IntPtr windowHandle;
            string windowTitle;
            int processId = 0;
            if (processIdOrWindowHandle.GetType() == typeof(int))
            {
                Process process;
                try
                {
                    process = Process.GetProcessById((int)processIdOrWindowHandle);
                }
                catch
                {
                    return false;
                }
                if (!IsTaskbarButtonToShow(process))
                    return false;
                windowHandle = process.MainWindowHandle;
                windowTitle = process.MainWindowTitle;
                processId = process.Id;
            }
            else
            {
                if (NativeMethods.GetWindowTextLength((IntPtr)processIdOrWindowHandle) == 0)
                    return false;
                windowHandle = (IntPtr)processIdOrWindowHandle;
                windowTitle = GetWindowTitle(windowHandle);
            }
            var btn = new Button
            {
                Size = new Size(buttonWidth - Settings.Default.ButtonSpacing, Settings.Default.TaskbarHeight),
                Location = new Point(4 + (buttonWidth * taskbarButtons.Count), 0),
                BackColor = Settings.Default.BackNormal,
                FlatStyle = FlatStyle.Flat
            };
            btn.FlatAppearance.BorderSize = 0;
            btn.FlatAppearance.BorderColor = Settings.Default.BackNormal;
            var btnLabel = new Label
            {
                Size = new Size(Settings.Default.ButtonMaxWidth * 6, Settings.Default.TaskbarHeight - 2),
                Location = new Point(Settings.Default.ButtonIconSize.Width + 1, 3),
                Text = FirstPart(windowTitle),
                BackColor = Settings.Default.BackNormal
            };
            // Label and icon share one context menu; TaskbarButtonMenuItemQuit tells them apart by
            // SourceControl type.
            btnLabel.ContextMenuStrip = TaskbarButtonContextMenu;
            buttonLabelControlNr = btn.Controls.Count;
            btnLabel.Click += ButtonLabel_Click;
            btnLabel.MouseDown += new MouseEventHandler(ButtonLabel_MouseDown);
            btnLabel.MouseUp += new MouseEventHandler(ButtonLabel_MouseUp);
            btnLabel.MouseMove += new MouseEventHandler(ButtonLabel_MouseMove);
            btn.Controls.Add(btnLabel);
            var pbWinIcon = new PictureBox
            {
                Size = Settings.Default.ButtonIconSize,
                Location = new Point(1, 2),
                Image = GetWindowIcon(windowHandle)
            };
            pbWinIcon.ContextMenuStrip = TaskbarButtonContextMenu;
            buttonIconControlNr = btn.Controls.Count;
            pbWinIcon.Click += ButtonIcon_Click;
            btn.Controls.Add(pbWinIcon);
            InsertTaskbarButton(new TaskbarButton { Button = btn, ProcessId = processId, WindowHandle = windowHandle }, taskbarButtons.Count);
            return true;
        }

        /// <summary>
        /// Runs on the watcher's thread and removes at most the first button with the stopped pid.
        /// The control is disposed on the UI thread only after Controls no longer holds it.
        /// </summary>
        private void StopProcessEventHandler(object sender, EventArrivedEventArgs eventArgs)
        {
            lock (accessTaskbarButtons)
            {
                int processId = GetProcessId(eventArgs);
                for (int i = 0; i < taskbarButtons.Count; i++)
                {
                    if (processId == taskbarButtons[i].ProcessId)
                    {
                        Button removed = taskbarButtons[i].Button;
                        RemoveTaskbarButton(i);
                        Invoke((MethodInvoker)(() => removed.Dispose()));
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The first pass drops buttons whose stored handle is no longer a window. i-- revisits the
        /// position the next button shifted into. The second pass updates each label text that
        /// differs from the current title's first part. Process buttons read the process's current
        /// main window title, so their label follows whichever window is main.
        /// </summary>
        private void CheckButtonsProc(object notUsed)
        {
            lock (accessTaskbarButtons)
            {
                for (int i = 0; i < taskbarButtons.Count; i++)
                {
                    if (!NativeMethods.IsWindow(taskbarButtons[i].WindowHandle))
                    {
                        Button removed = taskbarButtons[i].Button;
                        RemoveTaskbarButton(i);
                        Invoke((MethodInvoker)(() => removed.Dispose()));
                        i--;
                    }
                }
                foreach (TaskbarButton button in taskbarButtons)
                {
                    string windowTitle;
                    if (button.ProcessId != 0)
                    {
                        // A process that has exited since the sweep above keeps its label until its
                        // button goes.
                        try
                        {
                            windowTitle = Process.GetProcessById(button.ProcessId).MainWindowTitle;
                        }
                        catch
                        {
                            continue;
                        }
                    }
                    else
                    {
                        windowTitle = GetWindowTitle(button.WindowHandle);
                    }
                    if (!button.Button.Controls[buttonLabelControlNr].Text.Equals(FirstPart(windowTitle)))
                    {
                        Invoke((MethodInvoker)(() => button.Button.Controls[buttonLabelControlNr].Text = FirstPart(windowTitle)));
                    }
                }
            }
        }

        /// <summary>
        /// Index records the button's position in the form's Controls collection, which is its
        /// Count just before the add. Inserting at or before the highlighted position moves the
        /// highlight one up; for example, highlight 2 and insert at 1 gives 3.
        /// UpdateTaskbarButtonWidth then repositions every button, which is what visually shifts
        /// the neighbours.
        /// </summary>
        private void InsertTaskbarButton(TaskbarButton taskbarButton, int newButtonNr)
        {
            taskbarButtons.Insert(newButtonNr, taskbarButton);
            if (newButtonNr <= highlightedButtonNr)
            {
                highlightedButtonNr++;
            }
            taskbarButtons[newButtonNr].Index = Controls.Count;
            Invoke((MethodInvoker)(() =>
            {
                Controls.Add(taskbarButton.Button);
            }));
            UpdateTaskbarButtonWidth();
        }

        /// <summary>
        /// Removes the control at the recorded Controls position. Every later Index drops by one,
        /// because the Controls collection closes the gap. The control is not disposed here:
        /// callers either dispose it or reinsert it, as a drag does. When the highlighted button
        /// itself is removed, the number is left as is, and SetButtonHighlighted range-checks it.
        /// </summary>
        private void RemoveTaskbarButton(int buttonNr)
        {
            int arrayIndex = taskbarButtons[buttonNr].Index;
            Invoke((MethodInvoker)(() => Controls.RemoveAt(arrayIndex)));
            taskbarButtons.RemoveAt(buttonNr);
            if (buttonNr < highlightedButtonNr)
            {
                highlightedButtonNr--;
            }
            for (int i = 0; i < taskbarButtons.Count; i++)
            {
                if (taskbarButtons[i].Index > arrayIndex)
                {
                    taskbarButtons[i].Index = taskbarButtons[i].Index - 1;
                }
            }
            UpdateTaskbarButtonWidth();
        }

        /// <summary>
        /// A process gets a button only with a non-empty main window title. Processes named by the
        /// configured shell name are excluded, as are the configured settings-host processes whose
        /// title equals one of the two configured settings titles.
        /// </summary>
        private bool IsTaskbarButtonToShow(Process process)
        {
            if (process.MainWindowTitle.Length == 0)
                return false;
            else
            {
                // Debug.Print is compiled only into debug builds.
                Debug.Print(process.ProcessName + ", !" + process.MainWindowTitle + "!");
                if (process.ProcessName.Equals(Settings.Default.StringShellExperienceHost))
                    return false;
                else
                {
                    if (process.ProcessName.Equals(Settings.Default.StringApplicationFrameHost) || process.ProcessName.Equals(Settings.Default.StringSystemSettings))
                    {
                        if (process.MainWindowTitle.Equals(Settings.Default.StringSettingsDE))
                        {
                            return false;
                        }
                        if (process.MainWindowTitle.Equals(Settings.Default.StringSettings))
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }
        }

        private static int GetProcessId(EventArrivedEventArgs eventArgs)
        {
            // The event's ProcessID property is read through its string form and parsed.
            return int.Parse(eventArgs.NewEvent.Properties["ProcessID"].Value.ToString());
        }

        /// <summary>
        /// The buffer has room for the terminating null. A handle with length 0 yields an empty
        /// string without calling GetWindowText.
        /// </summary>
        private string GetWindowTitle(IntPtr windowHandle)
        {
            int len = NativeMethods.GetWindowTextLength(windowHandle);
            var windowTitle = new StringBuilder(len + 1);
            if (len > 0)
            {
                NativeMethods.GetWindowText(windowHandle, windowTitle, len + 1);
            }
            return windowTitle.ToString();
        }

        /// <summary>
        /// If the buttons overflow the area, the width becomes area / count, capped at the maximum.
        /// For example, 8 buttons at 150 in 1000 px gives 1000 / 8 = 125. If there is room for one
        /// more and the width is below the maximum, it is recomputed the same way. For example, 5
        /// buttons at 125 in 1000 px gives 200, capped at 150 with a maximum of 150. All buttons
        /// are then relaid out on the UI thread.
        /// </summary>
        private void UpdateTaskbarButtonWidth()
        {
            if ((buttonWidth * taskbarButtons.Count) > buttonAreaWidth)
            {
                buttonWidth = buttonAreaWidth / taskbarButtons.Count;
                if (buttonWidth > Settings.Default.ButtonMaxWidth)
                    buttonWidth = Settings.Default.ButtonMaxWidth;
            }
            else
            {
                if (((buttonWidth * (taskbarButtons.Count + 1)) < buttonAreaWidth) &&
                    (buttonWidth < Settings.Default.ButtonMaxWidth))
                {
                    buttonWidth = buttonAreaWidth / taskbarButtons.Count;
                    if (buttonWidth > Settings.Default.ButtonMaxWidth)
                        buttonWidth = Settings.Default.ButtonMaxWidth;
                }
            }
            Invoke((MethodInvoker)(() =>
            {
                for (int i = 0; i < taskbarButtons.Count; i++)
                {
                    taskbarButtons[i].Button.Location = new Point(4 + (buttonWidth * i), 0);
                    taskbarButtons[i].Button.Size = new Size(buttonWidth - Settings.Default.ButtonSpacing, Settings.Default.TaskbarHeight);
                }
            }));
        }

        /// <summary>
        /// Enumeration callback: returning true always continues. Only visible, titled windows
        /// whose class is in the configured list, and which have no button yet, are added.
        /// </summary>
        private bool EnumWindowsForTaskbar(IntPtr windowHandle, IntPtr lParam)
        {
            if (NativeMethods.IsWindowVisible(windowHandle))
            {
                if (NativeMethods.GetWindowTextLength(windowHandle) > 0)
                {
                    var className = new StringBuilder(64);
                    // The buffer holds 64 characters; 62 is passed as the maximum count.
                    NativeMethods.GetClassName(windowHandle, className, 62);
                    if (Settings.Default.TaskbarWindowClasses.Contains(className.ToString()))
                    {
                        for (int i = 0; i < taskbarButtons.Count; i++)
                        {
                            if (windowHandle == taskbarButtons[i].WindowHandle)
                            {
                                return true;
                            }
                        }
                        AddTaskbarButton(windowHandle);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Finds the shell tray window and its notification child by the configured class names.
        /// The picture box switches the refresh timer to the fast interval while the cursor is over
        /// it and back to the slow interval on leaving.
        /// </summary>
        private void GetSystrayArea()
        {
            IntPtr hTaskbar = NativeMethods.FindWindow(Settings.Default.WindowClassShell_TrayWnd, null);
            if (hTaskbar != IntPtr.Zero)
            {
                hTrayNotifyWnd = NativeMethods.FindWindowEx(hTaskbar, IntPtr.Zero, Settings.Default.WindowClassTrayNotifyWnd, null);
            }
            if (hTrayNotifyWnd == IntPtr.Zero)
                return;
            Invoke((MethodInvoker)(() =>
            {
                systrayBox = new PictureBox();
                systrayBox.MouseEnter += (sender, e) =>
                {
                    refreshSystray.Change(0, Settings.Default.SystrayIntervalFast);
                };
                systrayBox.MouseLeave += (sender, e) =>
                {
                    refreshSystray.Change(0, Settings.Default.SystrayIntervalSlow);
                };
                Controls.Add(systrayBox);
            }));
            refreshSystray = new System.Threading.Timer(RefreshSystrayProc, null, 0, Settings.Default.SystrayIntervalSlow);
        }

        /// <summary>
        /// Captures the notification window with PrintWindow into a bitmap as wide as the window
        /// and TaskbarHeight + 10 tall. One row is scanned in steps of 5 for the first and last
        /// non-black pixels to find the icon strip. For example, a 300 px capture with the first
        /// hit at 40 and the last at 278 gives left 36 and width 278 + 5 - 36 = 247. If no hit is
        /// found, left keeps its previous value.
        /// </summary>
        private void RefreshSystrayProc(object notUsed)
        {
            NativeMethods.GetWindowRect(hTrayNotifyWnd, out NativeMethods.RECT rect);
            Bitmap bmp = new Bitmap(rect.Right - rect.Left, Settings.Default.TaskbarHeight + 10, PixelFormat.Format32bppArgb);
            Graphics gg = Graphics.FromImage(bmp);
            var hdcBitmap = gg.GetHdc();
            NativeMethods.PrintWindow(hTrayNotifyWnd, hdcBitmap, 0);
            gg.ReleaseHdc(hdcBitmap);
            gg.Dispose();

            for (int x = 10; x < bmp.Width; x = x + 5)
            {
                Color rgb = bmp.GetPixel(x, Settings.Default.SystrayIconSize.Height);
                if ((rgb.R + rgb.B + rgb.G) > 0)
                {
                    systrayBitmapLeft = x - 4;
                    break;
                }
            }
            systrayBitmapWidth = bmp.Width - systrayBitmapLeft;
            for (int x = bmp.Width - 2; x > 0; x = x - 5)
            {
                Color rgb = bmp.GetPixel(x, Settings.Default.SystrayIconSize.Height);
                if ((rgb.R + rgb.B + rgb.G) > 0)
                {
                    systrayBitmapWidth = x + 5 - systrayBitmapLeft;
                    break;
                }
            }
            // The button row is relaid out only when the tray width actually changed.
            if (buttonAreaWidth != (Width - systrayBitmapWidth - 10))
            {
                buttonAreaWidth = Width - systrayBitmapWidth - 10;
                lock (accessTaskbarButtons)
                {
                    UpdateTaskbarButtonWidth();
                }
            }
            Bitmap systrayBitmap = new Bitmap(systrayBitmapWidth, Settings.Default.TaskbarHeight - 2);
            using (Graphics g = Graphics.FromImage(systrayBitmap))
            {
                // Cuts the strip starting 5 rows down, TaskbarHeight - 2 rows high.
                g.DrawImage(bmp, 0, 0, new Rectangle(new Point(systrayBitmapLeft, 5),
                    new Size(systrayBitmapWidth, Settings.Default.TaskbarHeight - 2)), GraphicsUnit.Pixel);
            }
            bmp.Dispose();
            Invoke((MethodInvoker)(() =>
            {
                systrayBox.Location = new Point(Screen.PrimaryScreen.WorkingArea.Width - systrayBitmapWidth - 1, 1);
                systrayBox.Width = systrayBitmapWidth;
                // The new image is set before the old one is disposed, so the box never shows a
                // disposed bitmap.
                Image shown = systrayBox.Image;
                systrayBox.Image = systrayBitmap;
                if (shown != null)
                {
                    shown.Dispose();
                }
            }));
        }

        /// <summary>
        /// Keeps the text before the first run of spaces equal to the separator; without such a run
        /// the whole title is returned.
        /// </summary>
        private string FirstPart(string s)
        {
            return s.Split(new string[] { "         " }, StringSplitOptions.None)[0];
        }

        /// <summary>
        /// Returns the list position of the button whose child at controlNr has this handle, or
        /// Count when none does.
        /// </summary>
        private int FindButtonByHandle(IntPtr senderHandle, int controlNr)
        {
            int btnNr = 0;
            foreach (TaskbarButton button in taskbarButtons)
            {
                if (button.Button.Controls[controlNr].Handle == senderHandle)
                {
                    break;
                }
                btnNr++;
            }
            return btnNr;
        }

        /// <summary>
        /// Brings the button's window to the front, using the current main window for process-based
        /// buttons, and marks the button and its label dark, the previously highlighted ones back to
        /// normal.
        /// </summary>
        private void SetButtonHighlighted(int buttonNr)
        {
            // Process buttons use the process's current main window rather than the stored handle.
            // Failures here are ignored, so the highlight still moves.
            try
            {
                IntPtr windowHandle = taskbarButtons[buttonNr].WindowHandle;
                if (taskbarButtons[buttonNr].ProcessId != 0)
                {
                    windowHandle = Process.GetProcessById(taskbarButtons[buttonNr].ProcessId).MainWindowHandle;
                }
                NativeMethods.SetForegroundWindow(windowHandle);
            }
            catch
            {
            }
            // The old position is range-checked because a removal can leave it at or past the end.
            if ((highlightedButtonNr >= 0) && (highlightedButtonNr < taskbarButtons.Count))
            {
                taskbarButtons[highlightedButtonNr].Button.BackColor = Settings.Default.BackNormal;
                taskbarButtons[highlightedButtonNr].Button.Controls[buttonLabelControlNr].BackColor = Settings.Default.BackNormal;
            }
            taskbarButtons[buttonNr].Button.BackColor = Settings.Default.BackDark;
            taskbarButtons[buttonNr].Button.Controls[buttonLabelControlNr].BackColor = Settings.Default.BackDark;
            highlightedButtonNr = buttonNr;
        }

        /// <summary>
        /// Tries the window's WM_GETICON small icon, then the class icon, then the stock
        /// application icon, and returns a 16x16 copy. It returns null if all come back zero or
        /// anything throws.
        /// </summary>
        public Image GetWindowIcon(IntPtr windowHandle)
        {
            try
            {
                IntPtr hIcon = NativeMethods.SendMessage(windowHandle, NativeMethods.WM_GETICON, NativeMethods.ICON_SMALL2, IntPtr.Zero);
                if (hIcon == IntPtr.Zero)
                    hIcon = GetClassLongPtr(windowHandle, NativeMethods.GCL_HICON);
                if (hIcon == IntPtr.Zero)
                    hIcon = NativeMethods.LoadIcon(IntPtr.Zero, (IntPtr)IDI_APPLICATION);
                if (hIcon != IntPtr.Zero)
                    return new Bitmap(Icon.FromHandle(hIcon).ToBitmap(), 16, 16);
                else return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A 32-bit process (IntPtr.Size 4) uses the 32-bit variant and widens its result into an
        /// IntPtr; a 64-bit process uses the 64-bit one.
        /// </summary>
        private IntPtr GetClassLongPtr(IntPtr windowHandle, int nIndex)
        {
            if (IntPtr.Size == 4)
                return new IntPtr(NativeMethods.GetClassLongPtr32(windowHandle, nIndex));
            else
                return NativeMethods.GetClassLongPtr64(windowHandle, nIndex);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            MainContextMenu = new ContextMenuStrip(components);
            applicationExit = new ToolStripMenuItem();
            TaskbarButtonContextMenu = new ContextMenuStrip(components);
            TaskbarButtonMenuItemQuit = new ToolStripMenuItem();
            MainContextMenu.SuspendLayout();
            TaskbarButtonContextMenu.SuspendLayout();
            SuspendLayout();
            // 
            // MainContextMenu
            // 
            MainContextMenu.AutoSize = false;
            MainContextMenu.ImageScalingSize = new Size(20, 20);
            MainContextMenu.Items.AddRange(new ToolStripItem[] { applicationExit });
            MainContextMenu.Name = "contextMenuStrip1";
            MainContextMenu.ShowImageMargin = false;
            MainContextMenu.Size = new Size(166, 26);
            MainContextMenu.Click += new EventHandler(ExitApplication_Click);
            // 
            // applicationExit
            // 
            applicationExit.AutoSize = false;
            applicationExit.DisplayStyle = ToolStripItemDisplayStyle.Text;
            applicationExit.Name = "applicationExit";
            applicationExit.Padding = new Padding(0);
            applicationExit.Size = new Size(165, 22);
            applicationExit.Text = "Quit";
            applicationExit.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // TaskbarButtonContextMenu
            // 
            TaskbarButtonContextMenu.AutoSize = false;
            TaskbarButtonContextMenu.DropShadowEnabled = false;
            TaskbarButtonContextMenu.ImageScalingSize = new Size(20, 20);
            TaskbarButtonContextMenu.Items.AddRange(new ToolStripItem[] { TaskbarButtonMenuItemQuit });
            TaskbarButtonContextMenu.Name = "TaskbarButtonContextMenu";
            TaskbarButtonContextMenu.ShowImageMargin = false;
            TaskbarButtonContextMenu.Size = new Size(106, 26);
            // 
            // TaskbarButtonMenuItemQuit
            // 
            TaskbarButtonMenuItemQuit.AutoSize = false;
            TaskbarButtonMenuItemQuit.DisplayStyle = ToolStripItemDisplayStyle.Text;
            TaskbarButtonMenuItemQuit.Name = "TaskbarButtonMenuItemQuit";
            TaskbarButtonMenuItemQuit.Size = new Size(105, 22);
            TaskbarButtonMenuItemQuit.Text = "Quit Process";
            TaskbarButtonMenuItemQuit.TextImageRelation = TextImageRelation.TextAboveImage;
            TaskbarButtonMenuItemQuit.Click += new EventHandler(TaskbarButtonMenuItemQuit_Click);
            // 
            // MainForm
            // 
            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.FromArgb(182, 178, 186);
            ClientSize = new Size(363, 159);
            ContextMenuStrip = MainContextMenu;
            FormBorderStyle = FormBorderStyle.None;
            Name = "MainForm";
            ShowIcon = false;
            ShowInTaskbar = false;
            Text = "Form1";
            Load += new EventHandler(MainForm_Load);
            MainContextMenu.ResumeLayout(false);
            TaskbarButtonContextMenu.ResumeLayout(false);
            ResumeLayout(false);
        }

        #region Class TaskbarButton

        /// <summary>
        /// Button is the visible control. ProcessId is 0 for buttons created from a window handle.
        /// Index is the control's position in the form's Controls collection, kept current by
        /// InsertTaskbarButton and RemoveTaskbarButton.
        /// </summary>
        private class TaskbarButton
        {
            public Button Button;
            public int ProcessId;
            public IntPtr WindowHandle;
            public int Index { get; set; }
        }

        #endregion
    }
}
