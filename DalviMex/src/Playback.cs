/*
 * Plays back recorded video next to a device search panel, in one large window (panel_review5) or
 * a 2x2 grid of windows. Starting playback reads the selected device serial, channel, key and time
 * ranges, sorts the ranges by start time and creates one PlaybackInstance per range, each tied to
 * a window by its handle in m_playBackWnd; only instances that start successfully go into
 * m_PlaybackInstanceList. Pause, speed, audio and snapshot act on the only instance when one range
 * plays, or, with two to four, on the instance whose window matches m_selectPanel. Clicking a grid
 * window selects it and redraws the frame panels through the shared panelBorderColor and wigth
 * fields, and double-clicking enlarges or restores it. Stopping, by the button or
 * closePlayBackSource, stops every instance, unlocks the search resources, reopens the device
 * source and resets the captions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DalviMex.pubilc;

namespace DalviMex
{
    public partial class Playback : UserControl
    {
        /// <summary>
        /// InitializeComponent must run first because it creates the designer controls.
        /// streamConfig and deviceList are created here because Playback_Load uses both without
        /// checking them for null.
        /// </summary>
        public Playback()
        {
            InitializeComponent();
            streamConfig = new StreamConfig();
            deviceList = new DeviceList();
        }

        private void Playback_Load(object sender, EventArgs e)
        {
            deviceList.searchVideo.Show();
            // The group box is emptied first, so the search view ends up as its only child.
            groupBox_playback_PreConfig.Controls.Clear();
            groupBox_playback_PreConfig.Controls.Add(deviceList.searchVideo);
            streamConfig.Show();
            streamConfig.showConfigParam();
            // Index 4 of the scale_cmb items is "1X", so the speed starts at normal;
            // set_scale_button_Click maps that text to scaleType 1.
            scale_cmb.SelectedIndex = 4;
            // The device list goes below the view, which grows to hold it.
            deviceList.Top = Height;
            // With the designer height of 293 and a list 200 high, the list sits at Top 293 and
            // the control grows to 493. Top is read before Height grows; in the other order the
            // list would sit below the added space.
            Height += deviceList.Height;
            Controls.Add(deviceList);
        }

        /// <summary>
        /// Runs the same stop sequence as the stop branch of button_start_playback_Click, and does
        /// nothing when playback is not started. If any stopPlayBack returns false it returns at
        /// once: m_playbackIsStarted stays true, the list is kept and the captions are unchanged.
        /// Instances before the failing one already carry m_iHandle -1, and the next call starts
        /// again at index 0.
        /// </summary>
        public void closePlayBackSource()
        {
            //Close playback stream to exit. 关闭回放流退出时执行
            if (m_playbackIsStarted)
            {
                for (int i = 0; i < m_PlaybackInstanceList.Count; i++)
                {
                    if (!m_PlaybackInstanceList[i].stopPlayBack())
                    {
                        return;
                    }
                    m_PlaybackInstanceList[i].m_iHandle = -1;
                }
                // Shows the single window again, which the one-range layout uses, before the
                // instances are dropped.
                panel_review5.Visible = true;
                m_PlaybackInstanceList.Clear();
                m_playbackIsStarted = false;
                // These two calls undo the lock and close done when playback starts, so they must
                // run only after every instance has stopped.
                deviceList.searchVideo.unlockSearchVideoResource();
                deviceList.openDeviceSource();//open device source. 开启播放成功打开设备源
                button_start_playback.Text = "Start Playback";
                // Clears the single-window audio and pause states and their captions. Per-instance
                // flags need no reset because the list was just cleared.
                m_bopenSound = false;
                button_playback_sound.Text = "Audio On";
                m_playbackIsPaused = false;
                button_pause.Text = "Pause";
            }

        }




        /// <summary>
        /// Set true after any start attempt that passes the range-count check, even when no
        /// instance started. It decides whether the start button stops or starts.
        /// </summary>
        private bool m_playbackIsStarted = false;
        /// <summary>
        /// Used only when exactly one range plays. With two to four, each instance keeps its own
        /// m_bPaused.
        /// </summary>
        private bool m_playbackIsPaused = false;
        /// <summary>
        /// 0 means no window chosen, 1 to 4 the grid windows and 5 the single window. The pause,
        /// speed, audio and snapshot handlers return early on 0 or on any value above 5.
        /// </summary>
        private int m_selectPanel;
        /// <summary>
        /// Counts the requested ranges, not the started ones, and is reset to 0 only when none
        /// start. With three ranges and one success it stays 3, so the grid path is used.
        /// </summary>
        private int m_playbackNum = 0;
        /// <summary>
        /// Audio state for the one-range case; the grid case uses each instance's m_bOpenSound.
        /// </summary>
        private bool m_bopenSound = false;
        /// <summary>
        /// Filled only by button_start_playback_Click, in sorted time order, and only with
        /// instances whose startPlayBack returned true.
        /// </summary>
        private List<PlaybackInstance> m_PlaybackInstanceList = new List<PlaybackInstance>();  //List of playback video instance.  回放视频实例列表
        /// <summary>
        /// Only indices 0 to 3 are read, and they always hold the four grid windows in order, so
        /// range i plays in playback_panel_review(i+1).
        /// </summary>
        private List<Panel> m_listPanel = new List<Panel>();//List of video windows  视频窗口区域列表
        public StreamConfig streamConfig;
        public DeviceList deviceList;
        /// <summary>
        /// panelBorderColor and wigth are shared by the four frame Paint handlers. Callers set
        /// them, then call Invalidate and Update on one frame so that frame paints at once with
        /// those values.
        /// </summary>
        private Color panelBorderColor = Color.Black;
        /// <summary>
        /// Each flag records whether one grid window is enlarged; each DoubleClick handler toggles
        /// only its own flag.
        /// </summary>
        private bool bPanel1Max = false;
        private bool bPane12Max = false;
        private bool bPane13Max = false;
        private bool bPane14Max = false;
        /// <summary>
        /// Drag-rectangle state for panel_review5: blnDraw is true between mouse down and up, start
        /// is the anchor, and rect is the normalised box in panel client coordinates.
        /// </summary>
        private bool blnDraw;
        private Point start;
        private Point end;
        private Rectangle rect;
        /// <summary>
        /// Border width for the frame Paint handlers: 2 for the selected frame, 0 for the others.
        /// </summary>
        private int wigth;

        /// <summary>
        /// Sorts in place by startTime, ascending, so list position, window number and time order
        /// agree. List.Sort is not stable, so ranges with equal start times may end up in either
        /// order.
        /// </summary>
        private static void sort(List<PlaybackTime> playbackTimeList)
        {
            playbackTimeList.Sort((st1, st2) => { return st1.startTime.CompareTo(st2.startTime); });
        }

        /// <summary>
        /// Stores the anchor and sets blnDraw so MouseMove starts resizing rect. The Invalidate
        /// repaints this control, not panel_review5.
        /// </summary>
        private void review5_MouseDown(object sender, MouseEventArgs e)
        {
            start = e.Location;

            Invalidate();
            blnDraw = true;
        }

        /// <summary>
        /// Ends the drag and logs rect and the panel's DisplayRectangle as left, top, right,
        /// bottom. It then passes both to electronicZoom only when exactly one instance is running;
        /// in grid mode the rectangle is only logged.
        /// </summary>
        private void review5_MouseUp(object sender, MouseEventArgs e)
        {
            blnDraw = false;
            // rect keeps its value from the last MouseMove, so a click without a drag reuses the
            // previous rectangle.
            string s = "rect = " + Convert.ToString(rect.Left) + "," + Convert.ToString(rect.Top) + "," + Convert.ToString(rect.Right) + "," + Convert.ToString(rect.Bottom);
            Rectangle displayRectangle = panel_review5.DisplayRectangle;
            sdkdemo.printLogInfo(s);

            s = "rect222 = " + Convert.ToString(displayRectangle.Left) + "," + Convert.ToString(displayRectangle.Top) + "," + Convert.ToString(displayRectangle.Right) + "," + Convert.ToString(displayRectangle.Bottom);
            sdkdemo.printLogInfo(s);
            if (1 == m_PlaybackInstanceList.Count)
            {
                m_PlaybackInstanceList[0].electronicZoom(displayRectangle, rect);
            }
        }

        /// <summary>
        /// Normalises the box so a drag in any direction gives a positive size. For example, anchor
        /// (100,80) and pointer (40,120) give Location (40,80) and Size (60,40). Moves with no left
        /// button are ignored even while blnDraw is set.
        /// </summary>
        private void review5_MouseMove(object sender, MouseEventArgs e)
        {
            if (blnDraw == true)//Judge whether the mouse holds down. 移动的同时判断鼠标是否按下
            {
                if (e.Button != MouseButtons.Left)
                    return;
                Point p = e.Location;
                rect.Location = new Point(Math.Min(start.X, p.X), Math.Min(start.Y, p.Y));
                rect.Size = new Size(Math.Abs(start.X - p.X), Math.Abs(start.Y - p.Y));
                panel_review5.Invalidate();
            }
        }

        /// <summary>
        /// Draws a red 3-pixel outline only while dragging and only once the box has nonzero width
        /// and height. After mouse up, the next repaint leaves it out.
        /// </summary>
        private void review5_Paint(object sender, PaintEventArgs e)
        {
            if (blnDraw) //If mouse down is true, then draw rectangle. 如果有鼠标按下，那么画出矩形
            {
                if (rect.Width > 0 && rect.Height > 0)
                {
                    e.Graphics.DrawRectangle(new Pen(Color.Red, 3), rect);
                }
            }
        }

        /// <summary>
        /// Starts or stops playback depending on m_playbackIsStarted. Before either branch it
        /// clears any window selection: frame borders are removed and all four frames are repainted
        /// at once with black and width 0.
        /// </summary>
        private void button_start_playback_Click(object sender, EventArgs e)
        {
            // Read before the branch but used only when starting.
            string deviceSerial = deviceList.searchVideo.selectDeviceSerial.getDeviceSerial();
            panel1.BorderStyle = BorderStyle.None;
            panel2.BorderStyle = BorderStyle.None;
            panel3.BorderStyle = BorderStyle.None;
            panel4.BorderStyle = BorderStyle.None;

            panelBorderColor = Color.Black;
            wigth = 0;
            // Invalidate only queues a repaint, and Update makes the Paint handler run now, while
            // panelBorderColor and wigth still hold black and 0.
            panel1.Invalidate();
            panel1.Update();
            panel2.Invalidate();
            panel2.Update();
            panel4.Invalidate();
            panel4.Update();
            panel3.Invalidate();
            panel3.Update();
            if (!m_playbackIsStarted)
            {
                int channelNo = -1;
                // Drops the entries from the previous session before new ones are added.
                m_PlaybackInstanceList.Clear();

                // channelNo starts at -1 and is overwritten through the ref argument.
                deviceList.searchVideo.getDeviceChannelNo(ref channelNo);//Get selected channel num. 选择的通道号
                List<PlaybackTime> playbackTimeList = null;
                deviceList.searchVideo.getSelectPlaybackTimeList(ref playbackTimeList);//Get selected playback time. 选择回放的时间
                // Sorting needs the list that getSelectPlaybackTimeList filled in, because sort
                // dereferences it.
                sort(playbackTimeList);

                string info = "";
                m_playbackNum = playbackTimeList.Count;

                // The range count picks the layout: 1 uses the single window and 2 to 4 the grid.
                // 0 or more than 4 logs an error and returns without starting anything; the frame
                // reset above has already happened.
                if (1 == m_playbackNum)
                {
                    panel_review5.Visible = true;
                }
                else if (1 < m_playbackNum && m_playbackNum <= 4)
                {
                    panel_review5.Visible = false;
                    // Added in window order, so m_listPanel[i] is the window for the i-th sorted
                    // range.
                    m_listPanel.Add(playback_panel_review1);
                    m_listPanel.Add(playback_panel_review2);
                    m_listPanel.Add(playback_panel_review3);
                    m_listPanel.Add(playback_panel_review4);
                }
                else
                {
                    info = "Playback path number error!";
                    sdkdemo.printLogInfo(info);
                    return;
                }

                for (int i = 0; i < m_playbackNum; i++)
                {
                    PlaybackInstance instance = new PlaybackInstance();
                    if (1 == m_playbackNum)
                    {
                        // The window handle is stored on the instance. The pause, speed, audio and
                        // snapshot handlers later compare it with a window's Handle to find that
                        // window's instance.
                        instance.m_playBackWnd = (Int32)panel_review5.Handle;
                    }
                    else
                    {
                        instance.m_playBackWnd = (Int32)m_listPanel[i].Handle;
                    }
                    // The key box text, serial and channel go to every instance. An instance whose
                    // start fails is not kept; because lookups go by handle, its window is simply
                    // left without an instance.
                    if (instance.startPlayBack(playbackTimeList[i].startTime, playbackTimeList[i].endTime, textPlayBackVideoKey.Text.ToString(), deviceSerial, channelNo))
                    {
                        m_PlaybackInstanceList.Add(instance);
                    }
                }
                // When nothing started, m_playbackNum 0 makes pause, speed, audio and snapshot do
                // nothing. m_playbackIsStarted still becomes true, so the button offers Stop.
                if (0 == m_PlaybackInstanceList.Count)
                {
                    m_playbackNum = 0;
                }
                m_playbackIsStarted = true;
                // The search resources are locked and the device source closed only after the
                // start attempts; the stop path undoes both.
                deviceList.searchVideo.lockSearchVideoResource();//Lock search video resource. 锁定搜索的录像资源

                deviceList.closeDeviceSource();//Close the preview source. 开启回放前关闭预览源
                button_start_playback.Text = "Stop Playback";
            }
            else
            {
                // Same stop sequence as closePlayBackSource: a failed stopPlayBack returns with
                // playback still marked as started.
                for (int i = 0; i < m_PlaybackInstanceList.Count; i++)
                {
                    if (!m_PlaybackInstanceList[i].stopPlayBack())
                    {
                        return;
                    }
                    m_PlaybackInstanceList[i].m_iHandle = -1;
                }
                panel_review5.Visible = true;
                m_PlaybackInstanceList.Clear();
                m_playbackIsStarted = false;
                deviceList.searchVideo.unlockSearchVideoResource();
                deviceList.openDeviceSource();//open device 开启播放成功打开设备源
                button_start_playback.Text = "Start Playback";
                m_bopenSound = false;
                button_playback_sound.Text = "Audio On";
                m_playbackIsPaused = false;
                button_pause.Text = "Pause";
            }
        }

        /// <summary>
        /// With playback stopped it only resets the caption. With one range it toggles
        /// m_playbackIsPaused through pausePlayBack or resumePlayBack; with two to four it toggles
        /// the m_bPaused of the selected window's instance. In both cases the flag and caption
        /// change only when the call succeeds.
        /// </summary>
        private void button_pause_Click(object sender, EventArgs e)
        {
            if (!m_playbackIsStarted)
            {
                m_playbackIsPaused = false;
                button_pause.Text = "Pause";
                return;
            }
            if (1 == m_playbackNum)
            {
                if (!m_playbackIsPaused)
                {
                    // m_playbackNum stays 1 only when that single instance started, so index 0
                    // exists here.
                    if (!m_PlaybackInstanceList[0].pausePlayBack())
                    {
                        return;
                    }
                    m_playbackIsPaused = true;
                    button_pause.Text = "Resume";
                }
                else
                {
                    if (!m_PlaybackInstanceList[0].resumePlayBack())
                    {
                        return;
                    }
                    m_playbackIsPaused = false;
                    button_pause.Text = "Pause";
                }
            }
            else if (1 < m_playbackNum && m_playbackNum <= 4)
            {
                // Every accepted m_selectPanel value replaces this default. In grid mode, choosing
                // 5 matches no instance, because grid instances are bound to windows 1 to 4.
                Panel selectPanel = panel_review5;
                if (0 == m_selectPanel)
                {
                    return;
                }
                else if (1 == m_selectPanel)
                {
                    selectPanel = playback_panel_review1;
                }
                else if (2 == m_selectPanel)
                {
                    selectPanel = playback_panel_review2;
                }
                else if (3 == m_selectPanel)
                {
                    selectPanel = playback_panel_review3;
                }
                else if (4 == m_selectPanel)
                {
                    selectPanel = playback_panel_review4;
                }
                else if (5 == m_selectPanel)
                {
                    selectPanel = panel_review5;
                }
                else
                {
                    return;
                }
                // Each grid window was given to at most one instance, so at most one entry
                // toggles.
                for (int i = 0; i < m_PlaybackInstanceList.Count; i++)
                {
                    if (m_PlaybackInstanceList[i].m_playBackWnd == (Int32)selectPanel.Handle)
                    {
                        if (!m_PlaybackInstanceList[i].m_bPaused)
                        {
                            if (!m_PlaybackInstanceList[i].pausePlayBack())
                            {
                                return;
                            }
                            m_PlaybackInstanceList[i].m_bPaused = true;
                            button_pause.Text = "Resume";
                        }
                        else
                        {
                            if (!m_PlaybackInstanceList[i].resumePlayBack())
                            {
                                return;
                            }
                            m_PlaybackInstanceList[i].m_bPaused = false;
                            button_pause.Text = "Pause";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps the combo text to a scaleType code in this order: 1X=1, 2X=2, 1/2X=3, 4X=4, 1/4X=5,
        /// 8X=6, 1/8X=7, 16X=8, 1/16X=9. For example, "1/4X" gives 5. The code does not follow the
        /// combo's list order. It then applies the code to the one instance, or to the selected
        /// window's instance in the grid.
        /// </summary>
        private void set_scale_button_Click(object sender, EventArgs e)
        {
            string playScale = scale_cmb.Text;
            int scaleType = -1;

            if ("1X" == playScale)
            {
                scaleType = 1;
            }
            else if ("2X" == playScale)
            {
                scaleType = 2;
            }
            else if ("1/2X" == playScale)
            {
                scaleType = 3;
            }
            else if ("4X" == playScale)
            {
                scaleType = 4;
            }
            else if ("1/4X" == playScale)
            {
                scaleType = 5;
            }
            else if ("8X" == playScale)
            {
                scaleType = 6;
            }
            else if ("1/8X" == playScale)
            {
                scaleType = 7;
            }
            else if ("16X" == playScale)
            {
                scaleType = 8;
            }
            else if ("1/16X" == playScale)
            {
                scaleType = 9;
            }
            else
            {
                string info = "Scale error!";
                sdkdemo.printLogInfo(info);
            }

            // The choice is applied only while playing. The speed is not stored for each window;
            // the combo simply keeps the last text.
            if (!m_playbackIsStarted)
            {
                return;
            }
            if (1 == m_playbackNum)
            {
                m_PlaybackInstanceList[0].scalePlayBack(scaleType);
            }
            else if (1 < m_playbackNum && m_playbackNum <= 4)
            {
                Panel selectPanel = panel_review5;
                if (0 == m_selectPanel)
                {
                    return;
                }
                else if (1 == m_selectPanel)
                {
                    selectPanel = playback_panel_review1;
                }
                else if (2 == m_selectPanel)
                {
                    selectPanel = playback_panel_review2;
                }
                else if (3 == m_selectPanel)
                {
                    selectPanel = playback_panel_review3;
                }
                else if (4 == m_selectPanel)
                {
                    selectPanel = playback_panel_review4;
                }
                else if (5 == m_selectPanel)
                {
                    selectPanel = panel_review5;
                }
                else
                {
                    return;
                }
                // Only the instance bound to the selected window gets the new speed; the other
                // grid windows keep theirs.
                for (int i = 0; i < m_PlaybackInstanceList.Count; i++)
                {
                    if (m_PlaybackInstanceList[i].m_playBackWnd == (Int32)selectPanel.Handle)
                    {
                        m_PlaybackInstanceList[i].scalePlayBack(scaleType);
                    }
                }
            }
        }

        /// <summary>
        /// Marks the single window as selected (5) and shows it with a 3D border while clearing the
        /// grid windows' borders. Unlike the grid click handlers, it leaves the button captions as
        /// they are.
        /// </summary>
        private void panel_review5_Click(object sender, EventArgs e)
        {
            m_selectPanel = 5;
            playback_panel_review1.BorderStyle = BorderStyle.None;
            playback_panel_review2.BorderStyle = BorderStyle.None;
            playback_panel_review3.BorderStyle = BorderStyle.None;
            playback_panel_review4.BorderStyle = BorderStyle.None;
            panel_review5.BorderStyle = BorderStyle.Fixed3D;

        }

        /// <summary>
        /// Selects grid window 1 and copies its instance's pause and audio flags into the button
        /// captions, so the toggles show that window's state. If no instance is bound to the
        /// window, the captions stay as they were.
        /// </summary>
        private void playback_panel_review1_Click(object sender, EventArgs e)
        {

            m_selectPanel = 1;
            for (int i = 0; i < m_PlaybackInstanceList.Count; i++)
            {
                if (m_PlaybackInstanceList[i].m_playBackWnd == (Int32)playback_panel_review1.Handle)
                {
                    if (m_PlaybackInstanceList[i].m_bPaused)
                    {
                        button_pause.Text = "Resume";
                    }
                    else
                    {
                        button_pause.Text = "Pause";
                    }
                    if (!m_PlaybackInstanceList[i].m_bOpenSound)
                    {
                        button_playback_sound.Text = "Audio On";
                    }
                    else
                    {
                        button_playback_sound.Text = "Audio Off";
                    }
                }
            }

            // The order matters: red and width 2 are set while panel1 repaints at once through
            // Update, then black and 0 for the rest. Without the Update, panel1 would paint later
            // with black and 0, and its red frame would not show.
            panel1.BorderStyle = BorderStyle.FixedSingle;
            panel2.BorderStyle = BorderStyle.None;
            panel3.BorderStyle = BorderStyle.None;
            panel4.BorderStyle = BorderStyle.None;
            panelBorderColor = Color.Red;
            wigth = 2;
            panel1.Invalidate();
            panel1.Update();
            panelBorderColor = Color.Black;
            wigth = 0;
            panel2.Invalidate();
            panel2.Update();
            panel4.Invalidate();
            panel4.Update();
            panel3.Invalidate();
            panel3.Update();
        }

        /// <summary>
        /// Toggles window 1 between grid size and the full area. Enlarging hides the other windows
        /// and frames, places the window at (0,0) with size 339x263, and places panel1 at (3,3)
        /// with the same size. Restoring puts back the designer values, (2,2) 167x126 inside panel1
        /// at (2,10) 173x132, shows every frame again and redraws panel1 as selected. panel_review5
        /// is hidden in both branches.
        /// </summary>
        private void playback_panel_review1_DoubleClick(object sender, EventArgs e)
        {
            if (!bPanel1Max)
            {
                panel_review5.Visible = false;
                playback_panel_review2.Visible = false;
                playback_panel_review3.Visible = false;
                playback_panel_review4.Visible = false;
                playback_panel_review1.Location = new Point(0, 0);
                playback_panel_review1.Size = new Size(339, 263);
                playback_panel_review1.Visible = true;
                bPanel1Max = true;

                panel1.Visible = true;
                panel1.Location = new Point(3, 3);
                panel1.Size = new Size(339, 263);
                panel2.Visible = false;
                panel3.Visible = false;
                panel4.Visible = false;
            }
            else
            {
                panel_review5.Visible = false;
                playback_panel_review2.Visible = true;
                playback_panel_review3.Visible = true;
                playback_panel_review4.Visible = true;
                playback_panel_review1.Location = new Point(2, 2);
                playback_panel_review1.Size = new Size(167, 126);
                playback_panel_review1.Visible = true;
                bPanel1Max = false;

                panel1.Visible = true;
                panel1.Location = new Point(2, 10);
                panel1.Size = new Size(173, 132);
                panel2.Visible = true;
                panel3.Visible = true;
                panel4.Visible = true;


                panel1.BorderStyle = BorderStyle.FixedSingle;
                panelBorderColor = Color.Red;
                wigth = 2;
                panel1.Invalidate();
                panel1.Update();
                panelBorderColor = Color.Black;
                wigth = 0;
                panel2.Invalidate();
                panel2.Update();
                panel4.Invalidate();
                panel4.Update();
                panel3.Invalidate();
                panel3.Update();
            }
        }

        /// <summary>
        /// Same as window 1's click: it sets selection 2, syncs the captions from the instance
        /// bound to window 2, and paints panel2's frame red while the others are repainted black.
        /// </summary>
        private void playback_panel_review2_Click(object sender, EventArgs e)
        {
            m_selectPanel = 2;
            for (int i = 0; i < m_PlaybackInstanceList.Count; i++)
            {
                if (m_PlaybackInstanceList[i].m_playBackWnd == (Int32)playback_panel_review2.Handle)
                {
                    if (m_PlaybackInstanceList[i].m_bPaused)
                    {
                        button_pause.Text = "Resume";
                    }
                    else
                    {
                        button_pause.Text = "Pause";
                    }
                    if (!m_PlaybackInstanceList[i].m_bOpenSound)
                    {
                        button_playback_sound.Text = "Audio On";
                    }
                    else
                    {
                        button_playback_sound.Text = "Audio Off";
                    }
                }
            }

            panel1.BorderStyle = BorderStyle.None;
            panel2.BorderStyle = BorderStyle.FixedSingle;
            panel3.BorderStyle = BorderStyle.None;
            panel4.BorderStyle = BorderStyle.None;
            panelBorderColor = Color.Red;
            wigth = 2;
            panel2.Invalidate();
            panel2.Update();
            panelBorderColor = Color.Black;
            wigth = 0;
            panel1.Invalidate();
            panel1.Update();
            panel4.Invalidate();
            panel4.Update();
            panel3.Invalidate();
            panel3.Update();
        }

        /// <summary>
        /// Same toggle as window 1, for window 2. When enlarged, panel2 moves to (3,3) at 339x263.
        /// When restored, the window returns to 165x126 at (2,2) and panel2 to (175,10) at 171x132,
        /// then panel2 is redrawn as selected.
        /// </summary>
        private void playback_panel_review2_DoubleClick(object sender, EventArgs e)
        {
            if (!bPane12Max)
            {
                panel_review5.Visible = false;
                playback_panel_review1.Visible = false;
                playback_panel_review3.Visible = false;
                playback_panel_review4.Visible = false;

                playback_panel_review2.Location = new Point(0, 0);
                playback_panel_review2.Size = new Size(339, 263);
                playback_panel_review2.Visible = true;
                bPane12Max = true;

                panel1.Visible = false;

                panel2.Visible = true;
                panel2.Location = new Point(3, 3);
                panel2.Size = new Size(339, 263);


                panel3.Visible = false;
                panel4.Visible = false;
            }
            else
            {
                panel_review5.Visible = false;
                playback_panel_review1.Visible = true;
                playback_panel_review3.Visible = true;
                playback_panel_review4.Visible = true;
                playback_panel_review2.Location = new Point(2, 2);
                playback_panel_review2.Size = new Size(165, 126);
                playback_panel_review2.Visible = true;
                bPane12Max = false;

                panel1.Visible = true;

                panel2.Visible = true;
                panel2.Location = new Point(175, 10);
                panel2.Size = new Size(171, 132);


                panel3.Visible = true;
                panel4.Visible = true;

                panel2.BorderStyle = BorderStyle.FixedSingle;
                panelBorderColor = Color.Red;
                wigth = 2;
                panel2.Invalidate();
                panel2.Update();
                panelBorderColor = Color.Black;
                wigth = 0;
                panel1.Invalidate();
                panel1.Update();
                panel4.Invalidate();
                panel4.Update();
                panel3.Invalidate();
                panel3.Update();
            }
        }

        /// <summary>
        /// Same as window 1's click, for window 3 with selection 3; panel3 gets the red frame.
        /// </summary>
        private void playback_panel_review3_Click(object sender, EventArgs e)
        {
            m_selectPanel = 3;
            for (int i = 0; i < m_PlaybackInstanceList.Count; i++)
            {
                if (m_PlaybackInstanceList[i].m_playBackWnd == (Int32)playback_panel_review3.Handle)
                {
                    if (m_PlaybackInstanceList[i].m_bPaused)
                    {
                        button_pause.Text = "Resume";
                    }
                    else
                    {
                        button_pause.Text = "Pause";
                    }
                    if (!m_PlaybackInstanceList[i].m_bOpenSound)
                    {
                        button_playback_sound.Text = "Audio On";
                    }
                    else
                    {
                        button_playback_sound.Text = "Audio Off";
                    }
                }

            }
            panel1.BorderStyle = BorderStyle.None;
            panel2.BorderStyle = BorderStyle.None;
            panel3.BorderStyle = BorderStyle.FixedSingle;
            panel4.BorderStyle = BorderStyle.None;
            panelBorderColor = Color.Red;
            wigth = 2;

            panel3.Invalidate();
            panel3.Update();
            panelBorderColor = Color.Black;
            wigth = 0;
            panel1.Invalidate();
            panel1.Update();
            panel2.Invalidate();
            panel2.Update();
            panel4.Invalidate();
            panel4.Update();


        }

        /// <summary>
        /// Same toggle for window 3, except that the enlarged frame sits at (3,4). When restored,
        /// the window returns to 167x126 and panel3 to (2,142) at 173x132, then panel3 is redrawn
        /// as selected.
        /// </summary>
        private void playback_panel_review3_DoubleClick(object sender, EventArgs e)
        {
            if (!bPane13Max)
            {
                panel_review5.Visible = false;
                playback_panel_review1.Visible = false;
                playback_panel_review2.Visible = false;
                playback_panel_review4.Visible = false;

                playback_panel_review3.Location = new Point(0, 0);
                playback_panel_review3.Size = new Size(339, 263);
                playback_panel_review3.Visible = true;
                bPane13Max = true;

                panel1.Visible = false;
                panel2.Visible = false;

                panel3.Visible = true;
                panel3.Location = new Point(3, 4);
                panel3.Size = new Size(339, 263);


                panel4.Visible = false;
            }
            else
            {
                panel_review5.Visible = false;
                playback_panel_review1.Visible = true;
                playback_panel_review2.Visible = true;
                playback_panel_review4.Visible = true;
                playback_panel_review3.Location = new Point(2, 2);
                playback_panel_review3.Size = new Size(167, 126);
                playback_panel_review3.Visible = true;
                bPane13Max = false;

                panel1.Visible = true;
                panel2.Visible = true;

                panel3.Visible = true;
                panel3.Location = new Point(2, 142);
                panel3.Size = new Size(173, 132);


                panel4.Visible = true;

                panel3.BorderStyle = BorderStyle.FixedSingle;
                panelBorderColor = Color.Red;
                wigth = 2;
                panel3.Invalidate();
                panel3.Update();
                panelBorderColor = Color.Black;
                wigth = 0;
                panel1.Invalidate();
                panel1.Update();
                panel2.Invalidate();
                panel2.Update();
                panel4.Invalidate();
                panel4.Update();
            }
        }

        /// <summary>
        /// Same as window 1's click, for window 4 with selection 4; panel4 gets the red frame.
        /// </summary>
        private void playback_panel_review4_Click(object sender, EventArgs e)
        {
            m_selectPanel = 4;
            for (int i = 0; i < m_PlaybackInstanceList.Count; i++)
            {
                if (m_PlaybackInstanceList[i].m_playBackWnd == (Int32)playback_panel_review4.Handle)
                {
                    if (m_PlaybackInstanceList[i].m_bPaused)
                    {
                        button_pause.Text = "Resume";
                    }
                    else
                    {
                        button_pause.Text = "Pause";
                    }
                    if (!m_PlaybackInstanceList[i].m_bOpenSound)
                    {
                        button_playback_sound.Text = "Audio On";
                    }
                    else
                    {
                        button_playback_sound.Text = "Audio Off";
                    }
                }
            }
            panel1.BorderStyle = BorderStyle.None;
            panel2.BorderStyle = BorderStyle.None;
            panel3.BorderStyle = BorderStyle.None;
            panel4.BorderStyle = BorderStyle.FixedSingle;
            panelBorderColor = Color.Red;
            wigth = 2;
            panel4.Invalidate();
            panel4.Update();
            panelBorderColor = Color.Black;
            wigth = 0;
            panel1.Invalidate();
            panel1.Update();
            panel2.Invalidate();
            panel2.Update();
            panel3.Invalidate();
            panel3.Update();
        }

        /// <summary>
        /// Same toggle for window 4, with the enlarged frame at (3,4). When restored, the window
        /// returns to 165x126 and panel4 to (175,142) at 171x132, then panel4 is redrawn as
        /// selected.
        /// </summary>
        private void playback_panel_review4_DoubleClick(object sender, EventArgs e)
        {
            if (!bPane14Max)
            {
                panel_review5.Visible = false;
                playback_panel_review1.Visible = false;
                playback_panel_review2.Visible = false;
                playback_panel_review3.Visible = false;

                playback_panel_review4.Location = new Point(0, 0);
                playback_panel_review4.Size = new Size(339, 263);
                playback_panel_review4.Visible = true;
                bPane14Max = true;

                panel1.Visible = false;
                panel2.Visible = false;
                panel3.Visible = false;

                panel4.Visible = true;


                panel4.Location = new Point(3, 4);
                panel4.Size = new Size(339, 263);
            }
            else
            {
                panel_review5.Visible = false;
                playback_panel_review1.Visible = true;
                playback_panel_review2.Visible = true;
                playback_panel_review3.Visible = true;

                playback_panel_review4.Location = new Point(2, 2);
                playback_panel_review4.Size = new Size(165, 126);
                playback_panel_review4.Visible = true;
                bPane14Max = false;

                panel1.Visible = true;
                panel2.Visible = true;
                panel3.Visible = true;

                panel4.Visible = true;

                panel4.Location = new Point(175, 142);
                panel4.Size = new Size(171, 132);

                panel4.BorderStyle = BorderStyle.FixedSingle;
                panelBorderColor = Color.Red;
                wigth = 2;
                panel4.Invalidate();
                panel4.Update();
                panelBorderColor = Color.Black;
                wigth = 0;
                panel1.Invalidate();
                panel1.Update();
                panel2.Invalidate();
                panel2.Update();
                panel3.Invalidate();
                panel3.Update();
            }
        }

        /// <summary>
        /// With playback stopped it only resets the caption. With one range it toggles m_bopenSound
        /// through openPlayBackSound or closePlayBackSound, and the flag and caption change only
        /// when the call succeeds. In the grid it toggles audio for the selected window's instance.
        /// </summary>
        private void button_playback_sound_Click(object sender, EventArgs e)
        {
            if (!m_playbackIsStarted)
            {
                m_bopenSound = false;
                button_playback_sound.Text = "Audio On";
                return;
            }
            if (1 == m_playbackNum)
            {
                if (!m_bopenSound)
                {

                    if (!m_PlaybackInstanceList[0].openPlayBackSound())
                    {
                        return;
                    }
                    m_bopenSound = true;
                    button_playback_sound.Text = "Audio Off";

                }
                else
                {
                    if (!m_PlaybackInstanceList[0].closePlayBackSound())
                    {
                        return;
                    }
                    m_bopenSound = false;
                    button_playback_sound.Text = "Audio On";
                }
            }
            else if (1 < m_playbackNum && m_playbackNum <= 4)
            {
                Panel selectPanel = panel_review5;
                if (0 == m_selectPanel)
                {

                    return;
                }
                else if (1 == m_selectPanel)
                {
                    selectPanel = playback_panel_review1;
                }
                else if (2 == m_selectPanel)
                {
                    selectPanel = playback_panel_review2;
                }
                else if (3 == m_selectPanel)
                {
                    selectPanel = playback_panel_review3;
                }
                else if (4 == m_selectPanel)
                {
                    selectPanel = playback_panel_review4;
                }
                else if (5 == m_selectPanel)
                {
                    selectPanel = panel_review5;
                }
                else
                {
                    return;
                }
                for (int i = 0; i < m_PlaybackInstanceList.Count; i++)
                {
                    if (m_PlaybackInstanceList[i].m_playBackWnd == (Int32)selectPanel.Handle)
                    {
                        if (!m_PlaybackInstanceList[i].m_bOpenSound)
                        {
                            if (!m_PlaybackInstanceList[i].openPlayBackSound())
                            {
                                return;
                            }
                            // Before the chosen instance is flagged, every instance's m_bOpenSound
                            // is cleared, so at most one is flagged at a time. Only the flags are
                            // reset here; closePlayBackSound is not called on the others.
                            for (int j = 0; j < m_PlaybackInstanceList.Count; j++)
                            {
                                m_PlaybackInstanceList[j].m_bOpenSound = false;
                            }
                            m_PlaybackInstanceList[i].m_bOpenSound = true;
                            button_playback_sound.Text = "Audio Off";
                        }
                        else
                        {
                            if (!m_PlaybackInstanceList[i].closePlayBackSound())
                            {
                                return;
                            }

                            m_PlaybackInstanceList[i].m_bOpenSound = false;
                            button_playback_sound.Text = "Audio On";
                        }
                    }

                }
            }
        }



        /// <summary>
        /// Draws a solid border of the same color and width on all four sides of panel1. The values
        /// come from the shared fields at the moment of painting, not when the repaint was
        /// requested.
        /// </summary>
        private void panel1_Paint(object sender, PaintEventArgs e)
        {
            ControlPaint.DrawBorder(e.Graphics, panel1.ClientRectangle,
                                     panelBorderColor, wigth, ButtonBorderStyle.Solid, //left
                                     panelBorderColor, wigth, ButtonBorderStyle.Solid,//top
                                     panelBorderColor, wigth, ButtonBorderStyle.Solid,//right
                                     panelBorderColor, wigth, ButtonBorderStyle.Solid);//bottom
        }

        /// <summary>
        /// Same border drawing as panel1_Paint, for panel2.
        /// </summary>
        private void panel2_Paint(object sender, PaintEventArgs e)
        {
            ControlPaint.DrawBorder(e.Graphics, panel2.ClientRectangle,
                                   panelBorderColor, wigth, ButtonBorderStyle.Solid, //left
                                   panelBorderColor, wigth, ButtonBorderStyle.Solid,//top
                                   panelBorderColor, wigth, ButtonBorderStyle.Solid,//right
                                   panelBorderColor, wigth, ButtonBorderStyle.Solid);//bottom
        }

        /// <summary>
        /// Same border drawing as panel1_Paint, for panel3.
        /// </summary>
        private void panel3_Paint(object sender, PaintEventArgs e)
        {
            ControlPaint.DrawBorder(e.Graphics, panel3.ClientRectangle,
                                  panelBorderColor, wigth, ButtonBorderStyle.Solid, //left
                                  panelBorderColor, wigth, ButtonBorderStyle.Solid,//top
                                  panelBorderColor, wigth, ButtonBorderStyle.Solid,//right
                                  panelBorderColor, wigth, ButtonBorderStyle.Solid);//bottom
        }

        /// <summary>
        /// Same border drawing as panel1_Paint, for panel4.
        /// </summary>
        private void panel4_Paint(object sender, PaintEventArgs e)
        {
            ControlPaint.DrawBorder(e.Graphics, panel4.ClientRectangle,
                                 panelBorderColor, wigth, ButtonBorderStyle.Solid, //left
                                 panelBorderColor, wigth, ButtonBorderStyle.Solid,//top
                                 panelBorderColor, wigth, ButtonBorderStyle.Solid,//right
                                 panelBorderColor, wigth, ButtonBorderStyle.Solid);//bottom
        }

        /// <summary>
        /// Handles the ManualSnap button. With one range it calls manualSnap on the only instance
        /// and ignores the result; with two to four it calls manualSnap on the selected window's
        /// instance. With playback stopped, or no window selected in the grid, it does nothing.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            if (!m_playbackIsStarted)
            {
                return;
            }
            if (1 == m_playbackNum)
            {
                m_PlaybackInstanceList[0].manualSnap();
                return;
            }
            if (1 < m_playbackNum && m_playbackNum <= 4)
            {
                Panel selectPanel = panel_review5;
                if (0 == m_selectPanel)
                {

                    return;
                }
                else if (1 == m_selectPanel)
                {
                    selectPanel = playback_panel_review1;
                }
                else if (2 == m_selectPanel)
                {
                    selectPanel = playback_panel_review2;
                }
                else if (3 == m_selectPanel)
                {
                    selectPanel = playback_panel_review3;
                }
                else if (4 == m_selectPanel)
                {
                    selectPanel = playback_panel_review4;
                }
                else if (5 == m_selectPanel)
                {
                    selectPanel = panel_review5;
                }
                else
                {
                    return;
                }
                for (int i = 0; i < m_PlaybackInstanceList.Count; i++)
                {
                    if (m_PlaybackInstanceList[i].m_playBackWnd == (Int32)selectPanel.Handle)
                    {
                        if (!m_PlaybackInstanceList[i].manualSnap())
                        {
                            return;
                        }

                    }

                }
            }
        }
    }
}
