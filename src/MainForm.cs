/*
 * Runs the main window of a Modbus read tool: it edits a ToolProfile of connection settings, read
 * blocks, signals and graph selections, runs reads through BlockReader on a background task, and
 * shows the results in grids and live graphs. The profile field holds the committed configuration;
 * control edits set draftChanged, and CommitConfiguration copies them in, after which
 * LoadProfileTables redraws every table. Each read works on a clone, and its callback posts
 * results to the UI thread, where ApplyResult updates the grids, graphs and raw view. SetRunning
 * locks configuration while a read runs, and closing waits until any read or export has ended.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ModbusTool
{
    /// <summary>
    /// Window that owns the committed profile, the per-block result caches and the run state. Every
    /// UI handler runs on the UI thread; only the reader callback and the CSV export run elsewhere.
    /// </summary>
    internal sealed class MainForm : Form
    {
        private readonly TextBox hostBox;
        private readonly ComboBox transportBox;
        private readonly ComboBox serialPortBox;
        private readonly ComboBox parityBox;
        private readonly ComboBox stopBitsBox;
        private readonly NumericUpDown baudRateBox;
        private TableLayoutPanel tcpConnection;
        private TableLayoutPanel serialConnection;
        private readonly Button refreshPortsButton;
        private readonly Button createBitsButton;
        private readonly NumericUpDown portBox;
        private readonly NumericUpDown timeoutBox;
        private readonly NumericUpDown intervalBox;
        private readonly Button readButton;
        private readonly Button pollButton;
        private readonly Button stopButton;
        private readonly Button signalsButton;
        private readonly CheckBox loggingBox;
        private readonly TextBox logPathBox;
        private readonly Label logStatusLabel;
        private readonly Label statusLabel;
        private readonly Label summaryLabel;
        private readonly DataGridView blocksGrid;
        private readonly DataGridView valuesGrid;
        private readonly DataGridView rawGrid;
        private readonly DataGridView binaryGrid;
        private readonly ComboBox blockSelector;
        private readonly Label rawStatusLabel;
        private readonly TabControl tabs;
        private readonly LiveGraphs graphs;
        private readonly MenuStrip menu;
        /// <summary>
        /// SetRunning disables everything in these two lists during a read and re-enables it
        /// afterwards. Any new control or menu item that edits the profile must be added here, or
        /// it stays usable while a read is running.
        /// </summary>
        private readonly List<Control> configurationControls = new List<Control>();
        private readonly List<ToolStripItem> configurationMenuItems = new List<ToolStripItem>();
        /// <summary>
        /// Ticks every 200 ms on the UI thread and calls RefreshLiveState, which redraws graphs,
        /// fades change highlights and reports logger failures.
        /// </summary>
        private readonly System.Windows.Forms.Timer refreshTimer = new System.Windows.Forms.Timer { Interval = 200 };
        private readonly ToolTip tips = new ToolTip();
        /// <summary>
        /// Newest result per block name, whether it succeeded or not. Keys ignore case, like every
        /// block-name comparison in this form. ApplyResult fills it, LoadProfileTables clears it,
        /// and the export and the failed-block count read it.
        /// </summary>
        private readonly Dictionary<string, BlockReadResult> lastAttempts = new Dictionary<string, BlockReadResult>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Newest successful result per block name. The raw register view reads from this cache, so
        /// it keeps showing data after later failures.
        /// </summary>
        private readonly Dictionary<string, BlockReadResult> lastGood = new Dictionary<string, BlockReadResult>(StringComparer.OrdinalIgnoreCase);
        internal static readonly Color Ink = Branding.Ink; internal static readonly Color Muted = Branding.Muted; internal static readonly Color Blue = Branding.Blue;
        /// <summary>
        /// profile is the committed configuration. dirty means the profile is unsaved to disk.
        /// draftChanged means the controls hold edits not yet copied into profile. loading mutes
        /// change handlers while tables are filled. closeRequested defers a close until the current
        /// read or export ends. exportTask is the pending background CSV write, if there is one.
        /// </summary>
        private ToolProfile profile; private string profilePath; private bool loading, dirty, draftChanged, running, closeRequested; private CancellationTokenSource runCancellation; private CsvSessionLogger logger; private string lastLoggerFailure; private Task exportTask;
        internal bool ReadIsRunning => running;
        /// <summary>
        /// Pending control edits are committed first, so callers get the configuration as
        /// displayed. They receive a clone that cannot alter the form's state. If the edits cannot
        /// be parsed, the exception from CommitConfiguration reaches the caller.
        /// </summary>
        internal ToolProfile CurrentProfile { get { CommitConfiguration(); return ProfileStore.Clone(profile); } }

        /// <summary>
        /// Creates all controls and stacks them in a seven-row root table: header, connection, read
        /// buttons, logging, tabs, summary and status. It loads the default profile and only then
        /// attaches the change handlers, so the initial fill cannot mark the profile dirty.
        /// </summary>
        public MainForm()
        {
            hostBox=new TextBox{Name="hostBox",MaxLength=253};
            transportBox=new ComboBox{Name="transportBox",DropDownStyle=ComboBoxStyle.DropDownList};
            serialPortBox=new ComboBox{Name="serialPortBox",DropDownStyle=ComboBoxStyle.DropDown};
            parityBox=new ComboBox{Name="parityBox",DropDownStyle=ComboBoxStyle.DropDownList};
            stopBitsBox=new ComboBox{Name="stopBitsBox",DropDownStyle=ComboBoxStyle.DropDownList};
            baudRateBox=NumberBox("baudRateBox",1200,115200,9600);
            refreshPortsButton=ActionButton("refreshPortsButton","Obnovit COM",115,false);
            createBitsButton=ActionButton("createBitsButton","Vytvořit 16 bitových signálů",220,false);
            portBox=NumberBox("portBox",1,65535,502);
            timeoutBox=NumberBox("timeoutBox",100,60000,2000);
            intervalBox=NumberBox("intervalBox",100,3600000,1000);
            readButton=ActionButton("readButton","Vyčíst jednou",142,true);
            pollButton=ActionButton("pollButton","Číst opakovaně",150,false);
            stopButton=ActionButton("stopButton","Zastavit",100,false);
            signalsButton=ActionButton("signalsButton","Definice signálů…",165,false);
            loggingBox=new CheckBox{Name="loggingBox",Text="Záznam do CSV",AutoSize=true,Margin=new Padding(0,7,10,0)};
            logPathBox=new TextBox{Name="logPathBox",Width=350};
            logStatusLabel=new Label{Name="logStatusLabel",AutoSize=true,ForeColor=Muted,Margin=new Padding(12,6,0,0)};
            statusLabel=new Label{Name="statusLabel",Dock=DockStyle.Fill,ForeColor=Muted};
            summaryLabel=new Label{Name="summaryLabel",Dock=DockStyle.Fill,ForeColor=Muted};
            blocksGrid=CreateGrid("blocksGrid",false); valuesGrid=CreateGrid("valuesGrid",true); rawGrid=CreateGrid("grid",true); binaryGrid=CreateGrid("binaryGrid",true);
            blockSelector=new ComboBox{Name="blockSelector",DropDownStyle=ComboBoxStyle.DropDownList,Width=260};
            rawStatusLabel=new Label{Name="rawStatusLabel",AutoSize=true,ForeColor=Muted,Margin=new Padding(12,8,0,0)};
            tabs=new BrandedTabControl{Name="tabs",Dock=DockStyle.Fill};
            graphs=new LiveGraphs{Name="graphs",Dock=DockStyle.Fill};
            menu=new MenuStrip();

            SuspendLayout();
            // Scaling is off while the controls are created with fixed pixel sizes. DPI scaling,
            // with a 96-DPI baseline, is switched on only at the end of the constructor.
            AutoScaleMode=AutoScaleMode.None;
            Font=new Font("Segoe UI",10F);
            ForeColor=Ink;
            BackColor=Branding.Background;
            Icon=Branding.LoadIcon();
            ClientSize=new Size(1240,810);
            MinimumSize=new Size(1080,700);
            StartPosition=FormStartPosition.CenterScreen;
            // KeyPreview lets the form's KeyDown handler see Escape and Ctrl+Enter before the
            // focused control does.
            KeyPreview=true;

            ScrollableBodyLayout root=new ScrollableBodyLayout{Name="mainLayout",Dock=DockStyle.Fill,AutoScroll=true,ColumnCount=1,RowCount=7,Padding=new Padding(22,16,22,14)};
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            // Rows 0–3 (header, connection, read buttons and logging) size to their content, and
            // row 4 with the tabs takes the remaining height.
            for(int idx=0;idx<4;idx++)root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent,100));           // results/graphs
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // footer summary
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // status
            // root fills the form and is added before the top-docked menu. Because of that order,
            // the menu claims the top edge and the body fills the rest.
            Controls.Add(root); BuildMenu(); Controls.Add(menu);
            root.Controls.Add(Branding.CreateHeader(),0,0);

            // Connection fields are custom panels with explicit muted captions, not native
            // fieldset caption bars. Wrapping rows keep all labels and controls visible.
            TableLayoutPanel connection = new TableLayoutPanel
            {
                Name="connectionLayout", AutoSize=true, AutoSizeMode=AutoSizeMode.GrowAndShrink, Dock=DockStyle.Top,
                ColumnCount=1,RowCount=3,BackColor=Color.White,Padding=new Padding(12,10,0,8),Margin=new Padding(0,0,0,8)
            };
            // Draws a one-pixel card border inside the client area. Math.Max keeps the rectangle
            // from going negative while the panel has zero size.
            connection.Paint+=delegate(object sender, PaintEventArgs e)
            { using(Pen outline=new Pen(Branding.CardBorder))e.Graphics.DrawRectangle(outline,0,0,Math.Max(0,connection.ClientSize.Width-1),Math.Max(0,connection.ClientSize.Height-1)); };
            connection.SuspendLayout();
            connection.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            for(int row=0;row<3;row++)connection.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // These item strings must match the text that LoadProfileTables selects and
            // ReadConfiguration reads back: "RTU", the parity names and "2".
            transportBox.Items.AddRange(new object[]{"TCP","RTU"});
            parityBox.Items.AddRange(new object[]{"Even","Odd","None"});
            stopBitsBox.Items.AddRange(new object[]{"1","2"});
            TableLayoutPanel timing=FieldLayout("timingLayout",25,37.5F,37.5F);
            AddField(timing,0,"Připojení",transportBox); AddField(timing,1,"Timeout požadavku [ms]",timeoutBox);
            AddField(timing,2,"Prodleva po cyklu [ms]",intervalBox);
            // The timing row is always visible. Below it only one of the TCP and serial field
            // groups shows at a time, switched by UpdateTransportControls.
            tcpConnection=FieldLayout("tcpConnectionLayout",75,25);
            AddField(tcpConnection,0,"IP adresa / host",hostBox);
            AddField(tcpConnection,1,"TCP port",portBox);
            serialConnection=FieldLayout("serialConnectionLayout",30,25,25,20);
            AddField(serialConnection,0,"COM port · RS485 / automatický směr",serialPortBox);
            AddField(serialConnection,1,"Rychlost [baud] · 8 datových bitů",baudRateBox);
            AddField(serialConnection,2,"Parita (Even / Odd / None)",parityBox);
            AddField(serialConnection,3,"Stop bity",stopBitsBox);
            connection.Controls.Add(timing,0,0);
            connection.Controls.Add(tcpConnection,0,1);
            connection.Controls.Add(serialConnection,0,2);
            root.Controls.Add(connection,0,1); connection.ResumeLayout(false);
            // SetRunning locks these controls during a read. The refresh and signal buttons sit in
            // the read-action row, yet they are locked through this list too.
            configurationControls.AddRange(new Control[]{hostBox,portBox,timeoutBox,intervalBox,signalsButton,loggingBox,logPathBox,transportBox,serialPortBox,baudRateBox,parityBox,stopBitsBox,refreshPortsButton});

            FlowLayoutPanel readActions=Flow();
            readActions.Name="readActions";
            readActions.Controls.AddRange(new Control[]{readButton,pollButton,stopButton,signalsButton,refreshPortsButton});
            root.Controls.Add(readActions,0,2);

            // Logging owns a complete second row, so a long path can never squeeze
            // the read buttons out of a narrow window.
            TableLayoutPanel logging=new TableLayoutPanel
            {
                Name="loggingLayout",Dock=DockStyle.Top,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,
                ColumnCount=3,RowCount=2,Margin=new Padding(0,4,0,8)
            };
            logging.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            logging.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            logging.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            logging.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            logging.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            logging.Controls.Add(loggingBox,0,0);
            logging.Controls.Add(new BrandedField(logPathBox){Margin=new Padding(6,3,8,3)},1,0);
            Button browseButton=ActionButton("logBrowseButton","Soubor…",90,false);
            browseButton.Click+=delegate{ChooseLogFile();}; configurationControls.Add(browseButton);
            logging.Controls.Add(browseButton,2,0);
            logging.Controls.Add(logStatusLabel,0,1); logging.SetColumnSpan(logStatusLabel,3);
            logStatusLabel.Dock=DockStyle.Fill; logStatusLabel.Margin=new Padding(0,2,0,0);
            logStatusLabel.Text="Záznam je vypnutý.";
            root.Controls.Add(logging,0,3);

            BuildTabs();
            root.Controls.Add(tabs,0,4);
            // Reserve a useful but proportionate amount of vertical space for results and
            // grids. The outer window scrolls when the user makes the form shorter.
            tabs.MinimumSize=new Size(0,180);
            root.FlexibleContent=tabs;

            summaryLabel.AutoSize=true;
            summaryLabel.Margin=new Padding(0,6,0,6);
            summaryLabel.TextAlign=ContentAlignment.MiddleLeft;
            summaryLabel.Font=new Font("Segoe UI",9F);
            root.Controls.Add(summaryLabel,0,5);

            // Let the status text occupy its natural second line(s) instead of being clipped.
            statusLabel.AutoSize=true;
            statusLabel.BackColor=Color.FromArgb(234,240,246);
            statusLabel.Padding=new Padding(10,8,10,8);
            statusLabel.Font=new Font("Segoe UI",9F);
            root.Controls.Add(statusLabel,0,6);

            // Loaded before the event handlers below are attached, so filling the controls raises
            // no change notifications.
            ApplyProfile(ToolProfile.CreateDefault(),null);
            readButton.Click+=async delegate{await ReadAsync(false);};
            pollButton.Click+=async delegate{await ReadAsync(true);};
            stopButton.Click+=delegate{StopReading();};
            signalsButton.Click+=delegate{TryAction(EditSignals);};
            hostBox.TextChanged+=delegate{ConfigurationChanged();};
            transportBox.SelectedIndexChanged+=delegate{UpdateTransportControls();ConfigurationChanged();};
            serialPortBox.TextChanged+=delegate{ConfigurationChanged();};
            parityBox.SelectedIndexChanged+=delegate{ConfigurationChanged();};
            stopBitsBox.SelectedIndexChanged+=delegate{ConfigurationChanged();};
            refreshPortsButton.Click+=delegate{TryAction(RefreshPorts);};
            createBitsButton.Click+=delegate{TryAction(CreateBitSignals);};
            rawGrid.SelectionChanged+=delegate{UpdateCreateBitsButton();};
            foreach(NumericUpDown field in new[]{portBox,timeoutBox,intervalBox,baudRateBox}){field.ValueChanged+=delegate{ConfigurationChanged();};field.TextChanged+=delegate{ConfigurationChanged();};}
            // Only columns 0–5 (enabled, name, unit, function, address, count) hold user settings.
            // ApplyResult rewrites the status columns 6–9 on every result, so changes there must
            // not mark the profile as changed.
            blocksGrid.CellValueChanged+=delegate(object sender,DataGridViewCellEventArgs e){if(e.ColumnIndex>=0&&e.ColumnIndex<=5)ConfigurationChanged();};
            // Commits checkbox and combo-box edits as soon as the cell turns dirty. This makes
            // CellValueChanged fire at once, not only when the user leaves the cell.
            blocksGrid.CurrentCellDirtyStateChanged+=delegate{if(blocksGrid.IsCurrentCellDirty)blocksGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);};
            // Same early commit for the graph checkbox, so OnGraphSelectionChanged sees each tick
            // immediately.
            valuesGrid.CurrentCellDirtyStateChanged+=delegate{if(valuesGrid.IsCurrentCellDirty)valuesGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);};
            valuesGrid.CellValueChanged+=OnGraphSelectionChanged;
            // A value the grid cannot store is swallowed and reported in the status line instead
            // of surfacing as an exception.
            blocksGrid.DataError+=delegate(object sender,DataGridViewDataErrorEventArgs e){e.ThrowException=false;SetStatus("Neplatná hodnota v tabulce bloků.",Color.Firebrick);};
            blockSelector.SelectedIndexChanged+=delegate{ShowRawRegisters();};
            // The timer starts here and keeps running for the form's lifetime; Dispose stops it.
            refreshTimer.Tick+=delegate{RefreshLiveState();};refreshTimer.Start();FormClosing+=OnFormClosing;
            // Escape stops a running read. Ctrl+Enter reads once and Ctrl+Shift+Enter starts
            // repeated reading, both only when idle. Both shortcuts click the buttons, so the same
            // handlers and guards run as for mouse clicks.
            KeyDown+=delegate(object sender,KeyEventArgs e){if(e.KeyCode==Keys.Escape&&running){StopReading();e.SuppressKeyPress=true;}if(e.Control&&e.KeyCode==Keys.Return&&!running){if(e.Shift)pollButton.PerformClick();else readButton.PerformClick();e.SuppressKeyPress=true;}};
            tips.SetToolTip(intervalBox,"Prodleva po dokončení všech zapnutých bloků. Požadavky se nepřekrývají.");
            tips.SetToolTip(timeoutBox,"Celkový timeout jednoho bloku včetně připojení.");
            SetRunning(false);SetStatus("Připraveno · TCP / RTU · pouze čtení FC01–FC04 · všechny adresy jsou od nuly.",Muted);
            AutoScaleMode=AutoScaleMode.Dpi;
            AutoScaleDimensions=new SizeF(96F,96F);
            ResumeLayout(true);
        }

        /// <summary>
        /// Profile-menu items are registered as configuration items, so they are disabled during
        /// reads. The results items and the about dialog stay usable while reading.
        /// </summary>
        private void BuildMenu()
        {
            menu.Dock=DockStyle.Top;Branding.StyleMenu(menu);MainMenuStrip=menu;
            ToolStripMenuItem file=new ToolStripMenuItem("Profil");menu.Items.Add(file);
            AddMenu(file,"Nový profil",delegate{if(ConfirmDiscard())ApplyProfile(ToolProfile.CreateDefault(),null);},true);
            AddMenu(file,"Otevřít JSON…",OpenProfile,true);
            AddMenu(file,"Uložit",delegate{SaveProfile(false);},true);
            AddMenu(file,"Uložit jako…",delegate{SaveProfile(true);},true);
            file.DropDownItems.Add(new ToolStripSeparator());
            AddMenu(file,"Importovat bloky CSV…",delegate{ImportCsv(true);},true);
            AddMenu(file,"Importovat signály CSV…",delegate{ImportCsv(false);},true);
            AddMenu(file,"Exportovat bloky CSV…",delegate{ExportDefinitions(true);},true);
            AddMenu(file,"Exportovat signály CSV…",delegate{ExportDefinitions(false);},true);

            ToolStripMenuItem results=new ToolStripMenuItem("Výsledky");menu.Items.Add(results);
            AddMenu(results,"Exportovat aktuální výsledky CSV…",ExportResults,false);
            AddMenu(results,"Kopírovat aktuální tabulku",CopyResults,false);

            ToolStripMenuItem help=new ToolStripMenuItem("Nápověda"){Name="helpMenuItem"};menu.Items.Add(help);
            ToolStripMenuItem about=new ToolStripMenuItem("O aplikaci a licence…"){Name="aboutMenuItem"};
            about.Click+=delegate{TryAction(delegate{using(AboutForm form=new AboutForm())form.ShowDialog(this);});};
            help.DropDownItems.Add(about);
        }

        /// <summary>
        /// Wraps every menu action in TryAction, so an exception becomes a red status message
        /// instead of reaching the message loop.
        /// </summary>
        private void AddMenu(ToolStripMenuItem parent,string caption,Action action,bool configure)
        {
            ToolStripMenuItem item=new ToolStripMenuItem(caption);
            item.Click+=delegate{TryAction(action);};
            parent.DropDownItems.Add(item);
            if(configure)configurationMenuItems.Add(item);
        }

        /// <summary>
        /// Builds five tabs in a fixed order: blocks, values, raw registers, graphs and binary
        /// inputs. CopyResults picks its grid by these tab indexes, so reordering the tabs means
        /// updating it too.
        /// </summary>
        private void BuildTabs()
        {
            TabPage readTab=new TabPage("Bloky"){Padding=new Padding(8),BackColor=Color.White};
            TableLayoutPanel readLayout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3};
            readLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            readLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            readLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            readLayout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            FlowLayoutPanel blockActions=Flow();
            AddBlockButton(blockActions,"addBlockButton","Přidat blok",delegate{ChangeBlocks("add");});
            AddBlockButton(blockActions,"duplicateBlockButton","Duplikovat",delegate{ChangeBlocks("duplicate");});
            AddBlockButton(blockActions,"removeBlockButton","Smazat",delegate{ChangeBlocks("remove");});
            AddBlockButton(blockActions,"moveUpButton","Nahoru",delegate{ChangeBlocks("up");});
            AddBlockButton(blockActions,"moveDownButton","Dolů",delegate{ChangeBlocks("down");});
            readLayout.Controls.Add(blockActions,0,0);
            readLayout.Controls.Add(new Label{Name="blockHintLabel",Text="FC01/02: 1–2000 bitů · FC03/04: 1–125 registrů · adresy od 0 (také 0x10) · pořadí čtení podle řádků.",AutoSize=true,Dock=DockStyle.Fill,Margin=new Padding(0,4,0,8),ForeColor=Muted,Font=new Font("Segoe UI",9F)},0,1);
            // Column order matters, because the blocks-grid handler treats indexes 0–5 as
            // settings. The function items are strings because LoadProfileTables adds
            // Function.ToString() and ReadConfiguration parses the text back.
            blocksGrid.Columns.Add(new DataGridViewCheckBoxColumn{Name="enabled",HeaderText="Zap.",Width=46});
            AddTextColumn(blocksGrid,"block","Blok",140,false);AddTextColumn(blocksGrid,"unit","Unit ID",65,false);
            DataGridViewComboBoxColumn functionColumn=new DataGridViewComboBoxColumn{Name="function",HeaderText="Funkce",Width=75};
            functionColumn.Items.AddRange(new object[]{"1","2","3","4"});blocksGrid.Columns.Add(functionColumn);
            AddTextColumn(blocksGrid,"address","Adresa (od 0)",108,false);AddTextColumn(blocksGrid,"count","Počet",65,false);
            AddTextColumn(blocksGrid,"state","Stav",120,true);AddTextColumn(blocksGrid,"duration","Odezva [ms]",100,true);
            AddTextColumn(blocksGrid,"lastSuccess","Poslední úspěch",155,true);AddTextColumn(blocksGrid,"error","Chyba",220,true);
            blocksGrid.Columns["error"].AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill;readLayout.Controls.Add(blocksGrid,0,2);readTab.Controls.Add(readLayout);tabs.TabPages.Add(readTab);

            TabPage liveTab=new TabPage("Hodnoty"){Padding=new Padding(8),BackColor=Color.White};
            valuesGrid.ReadOnly=false;
            // Only the graph column (index 0) is editable, and OnGraphSelectionChanged reacts to
            // it by that index.
            valuesGrid.Columns.Add(new DataGridViewCheckBoxColumn{Name="graph",HeaderText="Graf",Width=50});
            AddTextColumn(valuesGrid,"block","Blok",125,true);AddTextColumn(valuesGrid,"signal","Signál",160,true);AddTextColumn(valuesGrid,"address","Adresa",65,true);
            AddTextColumn(valuesGrid,"value","Hodnota",130,true);AddTextColumn(valuesGrid,"unit","Jednotka",75,true);AddTextColumn(valuesGrid,"raw","Surové HEX",125,true);AddTextColumn(valuesGrid,"time","Poslední úspěch",155,true);AddTextColumn(valuesGrid,"quality","Kvalita / chyba",250,true);
            valuesGrid.Columns["quality"].AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill;liveTab.Controls.Add(valuesGrid);tabs.TabPages.Add(liveTab);

            TabPage rawTab=new TabPage("Registry a bity"){Padding=new Padding(8),BackColor=Color.White};
            TableLayoutPanel rawLayout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2};
            rawLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));rawLayout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            rawLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            FlowLayoutPanel rawActions=Flow();rawActions.Controls.AddRange(new Control[]{blockSelector,createBitsButton,rawStatusLabel});
            rawLayout.Controls.Add(rawActions,0,0);
            // ShowRawRegisters writes these five columns by index 0–4, so their order is fixed.
            foreach(string[] column in new[] {new[]{"address","Adresa (od 0)"},new[]{"unsigned","UInt16 · DEC"},new[]{"signed","Int16 · DEC"},new[]{"hex","HEX"},new[]{"bits","Bity · 15 … 0"}})
                AddTextColumn(rawGrid,column[0],column[1],column[0]=="bits"?250:160,true);
            rawGrid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
            rawLayout.Controls.Add(rawGrid,0,1);rawTab.Controls.Add(rawLayout);tabs.TabPages.Add(rawTab);

            TabPage graphTab=new TabPage("Grafy"){Padding=new Padding(8),BackColor=Color.White};
            graphTab.Controls.Add(graphs);tabs.TabPages.Add(graphTab);
            TabPage binaryTab=new TabPage("Binární vstupy"){Padding=new Padding(8),BackColor=Color.White};
            AddTextColumn(binaryGrid,"state","Stav",170,true);AddTextColumn(binaryGrid,"block","Blok",130,true);
            AddTextColumn(binaryGrid,"signal","Signál",190,true);AddTextColumn(binaryGrid,"address","Adresa / bit",130,true);
            AddTextColumn(binaryGrid,"time","Poslední úspěch",160,true);AddTextColumn(binaryGrid,"quality","Kvalita / chyba",260,true);
            binaryGrid.Columns["quality"].AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill;binaryTab.Controls.Add(binaryGrid);tabs.TabPages.Add(binaryTab);
        }

        /// <summary>
        /// Builds a two-row table with one percentage column per width; AddField puts captions in
        /// row 0 and fields in row 1. Example: widths 75 and 25 give the host field three quarters
        /// of the row and the port field one quarter.
        /// </summary>
        private static TableLayoutPanel FieldLayout(string name,params float[] widths)
        {
            TableLayoutPanel layout=new TableLayoutPanel{Name=name,Dock=DockStyle.Top,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,ColumnCount=widths.Length,RowCount=2,Margin=Padding.Empty};
            foreach(float width in widths)layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,width));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            return layout;
        }

        /// <summary>
        /// Shows exactly one of the TCP and serial field groups, and shows the COM refresh button
        /// only for RTU.
        /// </summary>
        private void UpdateTransportControls()
        {
            bool serial=Convert.ToString(transportBox.SelectedItem)=="RTU";
            tcpConnection.Visible=!serial;serialConnection.Visible=serial;refreshPortsButton.Visible=serial;
        }

        /// <summary>
        /// Replaces the port list with the system's port names, sorted, while keeping the typed
        /// text, so a stored port stays selected even when absent. loading is saved and restored
        /// rather than reset, so a call during a table fill does not end that fill's muting early.
        /// The refill therefore does not mark the profile dirty.
        /// </summary>
        private void RefreshPorts()
        {
            string selected=serialPortBox.Text;bool previous=loading;loading=true;
            try{serialPortBox.Items.Clear();serialPortBox.Items.AddRange(SerialPort.GetPortNames().OrderBy(p=>p,StringComparer.OrdinalIgnoreCase).Cast<object>().ToArray());serialPortBox.Text=selected;}
            finally{loading=previous;}
            SetStatus("Dostupných COM portů: "+serialPortBox.Items.Count+". Uložený port může zůstat vybraný i při odpojeném převodníku.",Muted);
        }

        private void AddBlockButton(FlowLayoutPanel panel,string name,string text,Action action)
        {
            Button button=ActionButton(name,text,110,false);button.Click+=delegate{TryAction(action);};configurationControls.Add(button);panel.Controls.Add(button);
        }

        /// <summary>
        /// Creates a grid where users cannot add, delete or resize rows, with cell selection and
        /// header text included in clipboard copies. readOnly applies to the whole grid, but single
        /// columns can still override it.
        /// </summary>
        internal static DataGridView CreateGrid(string name,bool readOnly)
        {
            ReadableGrid grid=new ReadableGrid{Name=name,Dock=DockStyle.Fill,ReadOnly=readOnly,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AllowUserToResizeRows=false,
                RowHeadersVisible=false,BackgroundColor=Color.White,BorderStyle=BorderStyle.None,ColumnHeadersBorderStyle=DataGridViewHeaderBorderStyle.Single,
                EnableHeadersVisualStyles=false,SelectionMode=DataGridViewSelectionMode.CellSelect,ClipboardCopyMode=DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText,
                GridColor=Color.FromArgb(224,230,239),ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.DisplayedCells,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.None};
            grid.RowTemplate.Height=29;
            grid.ColumnHeadersDefaultCellStyle=new DataGridViewCellStyle{BackColor=Branding.HeaderBackground,ForeColor=Branding.HeaderText,Font=new Font("Segoe UI Semibold",10F),Padding=new Padding(8,0,8,0)};
            grid.DefaultCellStyle=new DataGridViewCellStyle{ForeColor=Ink,SelectionBackColor=Branding.Selection,SelectionForeColor=Ink,Padding=new Padding(5,0,0,0),Font=new Font("Segoe UI",10F)};
            grid.AlternatingRowsDefaultCellStyle.BackColor=Branding.Alternate;
            return grid;
        }

        /// <summary>
        /// Columns are never sortable, so grid rows always keep profile order. ChangeBlocks relies
        /// on this when it uses the current row index as a block index.
        /// </summary>
        internal static void AddTextColumn(DataGridView target,string name,string title,int width,bool readOnly)
        {
            target.Columns.Add(new DataGridViewTextBoxColumn{Name=name,HeaderText=title,Width=width,MinimumWidth=50,ReadOnly=readOnly,SortMode=DataGridViewColumnSortMode.NotSortable});
        }

        /// <summary>
        /// Primary buttons are blue with white text; the others are white with dark text. The
        /// EnabledChanged handler repaints on every enable change. It switches to pale colors while
        /// disabled and back to the normal set when enabled, and the button named stopButton gets a
        /// red text color while enabled.
        /// </summary>
        internal static Button ActionButton(string name,string text,int width,bool primary)
        {
            Button button=new Button
            {
                Name=name,Text=text,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,MinimumSize=new Size(width,0),
                Padding=new Padding(11,7,11,7),Font=new Font("Segoe UI Semibold",10F),FlatStyle=FlatStyle.Flat,
                BackColor=primary?Blue:Color.White,ForeColor=primary?Color.White:Ink,Margin=new Padding(0,3,8,3),
                UseVisualStyleBackColor=false
            };
            button.FlatAppearance.BorderColor=primary?Blue:Branding.Border;
            button.FlatAppearance.MouseOverBackColor=primary?Color.FromArgb(25,71,209):Color.FromArgb(238,242,255);
            button.FlatAppearance.MouseDownBackColor=primary?Color.FromArgb(22,63,188):Branding.Selection;
            button.EnabledChanged+=delegate{button.BackColor=button.Enabled?(primary?Blue:Color.White):(primary?Color.FromArgb(182,198,245):Color.FromArgb(242,245,248));button.ForeColor=button.Enabled?(primary?Color.White:(name=="stopButton"?Color.FromArgb(176,68,62):Ink)):Color.FromArgb(156,170,187);button.FlatAppearance.BorderColor=button.Enabled?(primary?Blue:Branding.Border):Color.FromArgb(224,230,238);};
            return button;
        }

        /// <summary>
        /// The initializer sets Minimum and Maximum before Value, so the start value is checked
        /// against the final range.
        /// </summary>
        private static NumericUpDown NumberBox(string name,int min,int max,int value){return new NumericUpDown{Name=name,Minimum=min,Maximum=max,Value=value};}
        internal static FlowLayoutPanel Flow(){return new ContentFlowPanel{Dock=DockStyle.Top,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=true,Margin=Padding.Empty};}

        private static void AddField(TableLayoutPanel target,int column,string title,Control input)
        {
            // Keep the caption outside the native border by one row instead of using
            // GroupBox caption padding, so no title underlines the connection frame.
            BrandedField field=new BrandedField(input){Margin=new Padding(0,3,12,4)};
            target.Controls.Add(new Label{Text=title,AutoSize=true,Dock=DockStyle.Fill,Margin=new Padding(0,0,12,0),ForeColor=Muted,
                Font=new Font("Segoe UI",9F)},column,0);
            target.Controls.Add(field,column,1);
        }

        /// <summary>
        /// The text also becomes the label's tooltip, so a message longer than the label stays
        /// readable.
        /// </summary>
        private void SetStatus(string text,Color color)
        {
            statusLabel.Text=text;statusLabel.ForeColor=color;tips.SetToolTip(statusLabel,text);
        }

        /// <summary>
        /// Every button and menu action runs through here. Any exception is shown in red in the
        /// status line and the action is abandoned; only the checks the action makes itself protect
        /// state from half-done changes.
        /// </summary>
        private void TryAction(Action action)
        {
            try{action();}
            catch(Exception error){SetStatus(error.Message,Color.Firebrick);}
        }

        /// <summary>
        /// Cancels a running read so the background reader can end. The run's own finally block
        /// disposes the token source.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if(disposing){refreshTimer.Stop();refreshTimer.Dispose();tips.Dispose();if(runCancellation!=null)runCancellation.Cancel();}
            base.Dispose(disposing);
        }

        /// <summary>
        /// Refuses to run during a read. Validation happens before anything is assigned, so an
        /// invalid profile leaves the form unchanged. The form then keeps its own clone, clears
        /// both change flags and redraws every table.
        /// </summary>
        internal void ApplyProfile(ToolProfile value,string filename)
        {
            if(running)throw new InvalidOperationException("Během čtení nelze měnit profil.");
            ProfileStore.Validate(value);profile=ProfileStore.Clone(value);profilePath=filename;dirty=draftChanged=false;
            LoadProfileTables();UpdateTitle();
        }

        /// <summary>
        /// Redraws all controls and grids from profile with loading set, so none of the change
        /// handlers react. Out-of-range values are normalised: an invalid port shows 502, the baud
        /// rate is clamped to the box range, an unknown parity shows Even, and any stop-bit value
        /// other than 2 shows 1. Previous results are discarded, so every reload also empties the
        /// raw view and resets the graphs.
        /// </summary>
        private void LoadProfileTables()
        {
            loading=true;
            try
            {
                hostBox.Text=profile.Host;portBox.Value=profile.Port>=1&&profile.Port<=65535?profile.Port:502;
                timeoutBox.Value=profile.TimeoutMs;intervalBox.Value=profile.IntervalMs;
                transportBox.SelectedItem=string.Equals(profile.Transport,"RTU",StringComparison.OrdinalIgnoreCase)?"RTU":"TCP";
                SerialConnectionSettings serial=profile.Serial??SerialConnectionSettings.CreateDefault();
                serialPortBox.Text=serial.PortName;baudRateBox.Value=Math.Max(baudRateBox.Minimum,Math.Min(baudRateBox.Maximum,serial.BaudRate));
                parityBox.SelectedItem=new[]{"Even","Odd","None"}.FirstOrDefault(p=>string.Equals(p,serial.Parity,StringComparison.OrdinalIgnoreCase))??"Even";
                stopBitsBox.SelectedItem=serial.StopBits==2?"2":"1";UpdateTransportControls();
                blocksGrid.Rows.Clear();
                foreach(ReadBlock block in profile.Blocks)
                {
                    int row=blocksGrid.Rows.Add(block.Enabled,block.Name,block.UnitId.ToString(),block.Function.ToString(),block.Address.ToString(),block.Count.ToString(),block.Enabled?"Čeká":"Vypnuto","","","");
                    // The row tag keeps the block name as loaded. ReadConfiguration uses it to
                    // follow renames, and ApplyResult uses it to find the row for a result.
                    blocksGrid.Rows[row].Tag=block.Name;
                }
                valuesGrid.Rows.Clear();
                binaryGrid.Rows.Clear();
                foreach(SignalDefinition signal in profile.Signals)
                {
                    // Looks up the owning block, which First requires to exist. A signal counts as
                    // enabled only when both it and its block are enabled. Disabled signals get a
                    // read-only graph checkbox.
                    ReadBlock block=profile.Blocks.First(b=>string.Equals(b.Name,signal.Block,StringComparison.OrdinalIgnoreCase));
                    bool enabled=block.Enabled&&signal.Enabled;
                    int row=valuesGrid.Rows.Add(profile.GraphSignals.Contains(signal.Key,StringComparer.OrdinalIgnoreCase),signal.Block,signal.Name,signal.Address,"",signal.Unit,"","",enabled?"Čeká":"Vypnuto");
                    valuesGrid.Rows[row].Tag=signal;
                    valuesGrid.Rows[row].Cells["graph"].ReadOnly=!enabled;
                    // Binary signals are also listed on the Binární vstupy page.
                    if(SignalDecoder.IsBinary(signal.DataType))
                    {
                        // Binary rows start in an unknown state and stay that way until the first
                        // result for their block arrives.
                        int binaryRow=binaryGrid.Rows.Add("?  Neznámý",signal.Block,signal.Name,signal.Address+(signal.BitIndex.HasValue?" / bit "+signal.BitIndex.Value:""),"",enabled?"Čeká":"Vypnuto");
                        binaryGrid.Rows[binaryRow].Tag=signal;binaryGrid.Rows[binaryRow].Cells["state"].Style.ForeColor=Muted;
                    }
                }
                blockSelector.Items.Clear();blockSelector.Items.AddRange(profile.Blocks.Select(b=>(object)b.Name).ToArray());
                lastAttempts.Clear();lastGood.Clear();rawGrid.Rows.Clear();
                // Selecting the first block triggers ShowRawRegisters. With lastGood just cleared,
                // it shows the no-data message.
                if(blockSelector.Items.Count>0)blockSelector.SelectedIndex=0;
                graphs.Reset();graphs.Configure(profile);
                summaryLabel.Text=string.Format("Bloků: {0}  ·  signálů: {1}  ·  nejvýše 4 živé grafy  ·  adresy od 0",profile.Blocks.Count,profile.Signals.Count);
                rawStatusLabel.Text="Čeká na první úspěšné čtení.";
            }
            finally{loading=false;}
        }

        /// <summary>
        /// Ignored while tables are being filled. Otherwise it records that the controls now differ
        /// from profile and marks the profile unsaved.
        /// </summary>
        private void ConfigurationChanged()
        {
            if(loading)return;draftChanged=true;MarkDirty();
        }

        private void MarkDirty(){dirty=true;UpdateTitle();}
        /// <summary>
        /// The title shows the transport, the file name (or the new-profile text) and an asterisk
        /// while unsaved changes exist.
        /// </summary>
        private void UpdateTitle(){Text="ModbusTool · "+(Convert.ToString(transportBox.SelectedItem)=="RTU"?"RTU / RS485":"TCP")+" · "+(profilePath==null?"Nový profil":Path.GetFileName(profilePath))+" · GARRERA"+(dirty?" *":"");}

        /// <summary>
        /// Copies control edits into profile. It does nothing while reading, since the controls are
        /// locked and the run uses its own snapshot. ValidateChildren and EndEdit push pending box
        /// and cell edits first, which can set draftChanged. If ReadConfiguration throws,
        /// draftChanged stays set and profile is unchanged, so the edit can be corrected and
        /// retried. On success the tables are redrawn from the normalised profile, which discards
        /// the shown results.
        /// </summary>
        private void CommitConfiguration()
        {
            if(running)return;
            ValidateChildren();blocksGrid.EndEdit();
            if(!draftChanged)return;
            profile=ReadConfiguration();draftChanged=false;LoadProfileTables();
        }

        /// <summary>
        /// Builds a profile from the controls on top of a clone of profile, or returns a plain
        /// clone when nothing changed. Parse errors throw FormatException naming the field, and the
        /// result is validated before it is returned.
        /// </summary>
        private ToolProfile ReadConfiguration()
        {
            ValidateChildren();blocksGrid.EndEdit();
            if(!draftChanged)return ProfileStore.Clone(profile);
            ToolProfile value=ProfileStore.Clone(profile);
            // Every rebuild sets Version to 2 and data bits to 8, and the port name is trimmed and
            // upper-cased.
            value.Host=hostBox.Text.Trim();value.Port=(int)portBox.Value;value.TimeoutMs=(int)timeoutBox.Value;value.IntervalMs=(int)intervalBox.Value;value.Version=2;
            value.Transport=Convert.ToString(transportBox.SelectedItem);
            value.Serial=new SerialConnectionSettings{PortName=serialPortBox.Text.Trim().ToUpperInvariant(),BaudRate=(int)baudRateBox.Value,
                DataBits=8,Parity=Convert.ToString(parityBox.SelectedItem),StopBits=Convert.ToString(stopBitsBox.SelectedItem)=="2"?2:1};
            // keys maps each row's loaded name (its tag) to the name now typed, so a block rename
            // can be carried over to its signals.
            value.Blocks=new List<ReadBlock>();var keys=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            foreach(DataGridViewRow row in blocksGrid.Rows)
            {
                ReadBlock block=new ReadBlock{Name=CellText(row,"block").Trim(),Enabled=Convert.ToBoolean(row.Cells["enabled"].Value),
                    UnitId=ParseInteger(CellText(row,"unit"),"Unit ID"),Function=ParseInteger(CellText(row,"function"),"Funkce"),
                    Address=ParseAddress(CellText(row,"address")),Count=ParseInteger(CellText(row,"count"),"Počet registrů")};
                value.Blocks.Add(block);if(row.Tag!=null)keys[(string)row.Tag]=block.Name;
            }
            var newKeys=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            foreach(SignalDefinition signal in value.Signals)
            { string oldKey=signal.Key;string replacement; if(keys.TryGetValue(signal.Block,out replacement))signal.Block=replacement; newKeys[oldKey]=signal.Key; }
            value.GraphSignals=value.GraphSignals.Select(k=>newKeys.ContainsKey(k)?newKeys[k]:k).ToList();
            PruneGraphs(value);ProfileStore.Validate(value);return value;
        }

        /// <summary>
        /// A null cell gives an empty string, so the parsers see "" rather than null.
        /// </summary>
        internal static string CellText(DataGridViewRow row,string column){return Convert.ToString(row.Cells[column].Value,CultureInfo.InvariantCulture)??"";}

        /// <summary>
        /// Accepts only plain digits after trimming: no sign, inner spaces or separators, and
        /// values above int.MaxValue fail. Example: " 12 " gives 12, while "-1" or "1,5" throw with
        /// the field name in the message.
        /// </summary>
        internal static int ParseInteger(string text,string field)
        {int value;if(!int.TryParse(text.Trim(),NumberStyles.None,CultureInfo.InvariantCulture,out value))throw new FormatException(field+": očekáváno nezáporné celé číslo.");return value;}

        internal static int ParseAddress(string text)
        {ushort value;if(!TryParseAddress(text,out value))throw new FormatException("Adresa musí být 0–65535 nebo HEX s prefixem 0x.");return value;}

        /// <summary>
        /// Accepts decimal 0–65535, or hexadecimal after a 0x/0X prefix. Example: "0x10" gives 16.
        /// "65536" overflows and "0x" has an empty hex part, so both fail. Null is treated as empty
        /// and fails.
        /// </summary>
        internal static bool TryParseAddress(string text,out ushort address)
        {
            text=(text??"").Trim();
            if(!text.StartsWith("0x",StringComparison.OrdinalIgnoreCase))return ushort.TryParse(text,NumberStyles.None,CultureInfo.InvariantCulture,out address);
            return ushort.TryParse(text.Substring(2),NumberStyles.AllowHexSpecifier,CultureInfo.InvariantCulture,out address);
        }

        /// <summary>
        /// Keeps only graph keys whose signal is enabled and belongs to an enabled block, so no
        /// graph points at data that is never read.
        /// </summary>
        private static void PruneGraphs(ToolProfile value)
        {
            var activeBlocks=new HashSet<string>(value.Blocks.Where(b=>b.Enabled).Select(b=>b.Name),StringComparer.OrdinalIgnoreCase);
            var activeSignals=new HashSet<string>(value.Signals.Where(s=>s.Enabled&&activeBlocks.Contains(s.Block)).Select(s=>s.Key),StringComparer.OrdinalIgnoreCase);
            value.GraphSignals=value.GraphSignals.Where(activeSignals.Contains).ToList();
        }

        /// <summary>
        /// Applies add, duplicate, remove or move to a clone of profile, validates it, and only
        /// then adopts it and redraws. A throw or a declined confirmation leaves profile unchanged.
        /// The grid row index doubles as the block index because rows are built in profile order
        /// and never sorted.
        /// </summary>
        private void ChangeBlocks(string action)
        {
            // The selection is read before the commit, because a pending commit reloads the
            // tables and moves the current cell back to the first row.
            int selected=blocksGrid.CurrentCell==null?0:blocksGrid.CurrentCell.RowIndex;CommitConfiguration();
            ToolProfile copy=ProfileStore.Clone(profile);
            if(action=="add"||action=="duplicate")
            {
                // Picks the lowest free number, ignoring case: with blok1 and blok2 present, the
                // new block is blok3.
                string name="blok"; int n=1; while(copy.Blocks.Any(b=>string.Equals(b.Name,name+n,StringComparison.OrdinalIgnoreCase)))n++;name+=n;
                // The source block is used only for duplicate. add always starts from unit 1,
                // FC03, address 0 and ten registers.
                var source=copy.Blocks.Count>0?copy.Blocks[selected]:null;
                var block=new ReadBlock{Name=name,Enabled=true,UnitId=1,Function=3,Address=0,Count=10};
                if(action=="duplicate"&&source!=null)
                {
                    block.UnitId=source.UnitId;block.Function=source.Function;block.Address=source.Address;block.Count=source.Count;block.Enabled=source.Enabled;
                    // ToList materialises the matching signals before new ones are appended to the
                    // same list, so the loop never enumerates a list it is changing. The copies
                    // point at the new block name.
                    foreach(var signal in copy.Signals.Where(s=>string.Equals(s.Block,source.Name,StringComparison.OrdinalIgnoreCase)).ToList())
                        copy.Signals.Add(new SignalDefinition{Block=name,Name=signal.Name,Enabled=signal.Enabled,Address=signal.Address,DataType=signal.DataType,Order=signal.Order,Factor=signal.Factor,Offset=signal.Offset,Unit=signal.Unit,BitIndex=signal.BitIndex,Inverted=signal.Inverted});
                }
                copy.Blocks.Add(block);selected=copy.Blocks.Count-1;
            }
            else if(action=="remove")
            {
                // At least one block must remain. Removing a block also deletes its signals, with
                // a prompt only when it has some, and prunes graph keys.
                if(copy.Blocks.Count<=1)throw new InvalidOperationException("Ponechte v profilu alespoň jeden blok; lze jej vypnout.");
                string name=copy.Blocks[selected].Name;int count=copy.Signals.Count(s=>string.Equals(s.Block,name,StringComparison.OrdinalIgnoreCase));
                if(count>0&&MessageBox.Show(this,"Smazat blok „"+name+"“ včetně jeho signálů ("+count+")?","Smazání bloku",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
                copy.Blocks.RemoveAt(selected);copy.Signals.RemoveAll(s=>string.Equals(s.Block,name,StringComparison.OrdinalIgnoreCase));
                // When the last block was removed, the selection moves to the new last row.
                selected=Math.Min(selected,copy.Blocks.Count-1);PruneGraphs(copy);
            }
            else
            {
                // up and down swap the block with its neighbour; a move past either end does
                // nothing.
                int target=selected+(action=="up"?-1:1);
                if(target<0||target>=copy.Blocks.Count)return;
                ReadBlock block=copy.Blocks[selected];copy.Blocks.RemoveAt(selected);copy.Blocks.Insert(target,block);selected=target;
            }
            ProfileStore.Validate(copy);profile=copy;LoadProfileTables();MarkDirty();
            // Restores the current cell, which the redraw reset.
            blocksGrid.CurrentCell=blocksGrid.Rows[selected].Cells["block"];
        }

        /// <summary>
        /// Commits control edits so the editor starts from what is displayed. On OK, the editor's
        /// result replaces profile wholesale; otherwise nothing changes.
        /// </summary>
        private void EditSignals()
        {
            CommitConfiguration();
            if(profile.Blocks.Count==0)throw new InvalidOperationException("Nejprve přidejte blok, potom definujte jeho signály.");
            using(SignalEditorForm editor=new SignalEditorForm(profile))
            {
                if(editor.ShowDialog(this)!=DialogResult.OK)return;
                profile=editor.Result;LoadProfileTables();MarkDirty();
            }
        }

        // Create one Bit signal for each of the 16 bits of the selected register;
        // identical existing definitions are skipped.
        private void CreateBitSignals()
        {
            // Ignored while reading or when no register row is selected. The address and block
            // index are read before CommitConfiguration, because a pending commit reloads the
            // tables and empties the raw grid.
            if(running || rawGrid.CurrentRow == null)return;
            int address = ParseAddress(Convert.ToString(rawGrid.CurrentRow.Cells["address"].Value));
            int blockIndex = profile.Blocks.FindIndex(b=>string.Equals(b.Name,Convert.ToString(blockSelector.SelectedItem),StringComparison.OrdinalIgnoreCase));
            CommitConfiguration();
            // The index is checked again because the commit may have changed the block list.
            if(blockIndex < 0 || blockIndex >= profile.Blocks.Count)return;
            ToolProfile copy=ProfileStore.Clone(profile);ReadBlock block=copy.Blocks[blockIndex];
            if(block.Function!=3&&block.Function!=4)throw new InvalidOperationException("Bitové signály lze vytvořit pouze z registru FC03/FC04.");
            int added=0;
            for(int bit=0;bit<16;bit++)
            {
                // A bit counts as existing only with the same block, address, Bit type, bit index,
                // AB order and no inversion. Any other variant does not prevent a new signal.
                if(copy.Signals.Any(s=>string.Equals(s.Block,block.Name,StringComparison.OrdinalIgnoreCase)&&s.Address==address&&
                    string.Equals(s.DataType,"Bit",StringComparison.OrdinalIgnoreCase)&&s.BitIndex==bit&&
                    string.Equals(s.Order,"AB",StringComparison.OrdinalIgnoreCase)&&!s.Inverted))continue;
                // Names start as Bit<n>; a clash within the block appends _2, _3 and so on.
                // Example: an existing Bit3 at another address makes the new one Bit3_2.
                string name="Bit"+bit;int suffix=2;
                while(copy.Signals.Any(s=>string.Equals(s.Block,block.Name,StringComparison.OrdinalIgnoreCase)&&string.Equals(s.Name,name,StringComparison.OrdinalIgnoreCase)))name="Bit"+bit+"_"+suffix++;
                copy.Signals.Add(new SignalDefinition{Block=block.Name,Name=name,Enabled=true,Address=address,DataType="Bit",Order="AB",Factor=1,Offset=0,Unit="",BitIndex=bit,Inverted=false});
                added++;
            }
            // The profile is replaced and redrawn even when nothing was added, but it is marked
            // dirty only if something was.
            ProfileStore.Validate(copy);profile=copy;LoadProfileTables();if(added>0)MarkDirty();
            SetStatus("Přidáno bitových signálů: "+added+". Názvy a inverzi upravíte v Definicích signálů.",Muted);
        }

        /// <summary>
        /// Returns true when the caller may drop the current state: nothing is unsaved, the user
        /// chose No, or the user chose Yes and the save succeeded. Cancel, or a save that is
        /// cancelled or fails, returns false. Pending edits are flushed first, so they count as
        /// unsaved.
        /// </summary>
        private bool ConfirmDiscard()
        {
            ValidateChildren();blocksGrid.EndEdit();
            if(!dirty)return true;
            DialogResult result=MessageBox.Show(this,"Uložit změny profilu před pokračováním?","Neuložený profil",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question);
            return result!=DialogResult.Cancel&&(result==DialogResult.No||SaveProfile(false));
        }

        /// <summary>
        /// Catches its own errors so it can report success as a bool to ConfirmDiscard. A save
        /// dialog appears for Save As or when no path is known; cancelling it returns false and
        /// leaves dirty set. Only a successful write clears dirty and records the path.
        /// </summary>
        private bool SaveProfile(bool saveAs)
        {
            try
            {
                CommitConfiguration();string path=profilePath;
                if(saveAs||path==null)
                {
                    using(SaveFileDialog dialog=new SaveFileDialog{Filter="Modbus profil (*.modbus.json)|*.modbus.json|JSON (*.json)|*.json",FileName=path==null?"zarizeni.modbus.json":Path.GetFileName(path)})
                    {if(dialog.ShowDialog(this)!=DialogResult.OK)return false;path=dialog.FileName;}
                }
                ProfileStore.Save(path,profile);profilePath=path;dirty=false;UpdateTitle();
                SetStatus("Profil uložen: "+path,Muted);return true;
            }
            catch(Exception error){SetStatus(error.Message,Color.Firebrick);return false;}
        }

        private void OpenProfile()
        {
            using(OpenFileDialog dialog=new OpenFileDialog{Filter="Modbus profil (*.json)|*.json"})
            {
                if(dialog.ShowDialog(this)!=DialogResult.OK)return;
                // The file is loaded before the discard prompt. A file that fails to load throws
                // to TryAction without touching the current profile and without asking anything.
                ToolProfile loaded=ProfileStore.Load(dialog.FileName);if(ConfirmDiscard()){ApplyProfile(loaded,dialog.FileName);SetStatus("Profil načten: "+dialog.FileName,Muted);}
            }
        }

        /// <summary>
        /// Imports on top of ReadConfiguration, so unsaved control edits are merged in.
        /// draftChanged is cleared because the imported profile now contains those edits, and the
        /// result is marked unsaved.
        /// </summary>
        internal void ApplyImportedBlocks(string path)
        {
            if(running)throw new InvalidOperationException("Během čtení nelze importovat.");
            ToolProfile imported=ProfileStore.ImportBlocks(path,ReadConfiguration());
            profile=imported;draftChanged=false;LoadProfileTables();MarkDirty();
        }

        internal void ApplyImportedSignals(string path)
        {
            if(running)throw new InvalidOperationException("Během čtení nelze importovat.");
            ToolProfile imported=ProfileStore.ImportSignals(path,ReadConfiguration());
            profile=imported;draftChanged=false;LoadProfileTables();MarkDirty();
        }

        private void ImportCsv(bool blocks)
        {
            using(OpenFileDialog dialog=new OpenFileDialog{Filter="CSV (*.csv)|*.csv",Title=blocks?"Import bloků":"Import signálů"})
            {
                if(dialog.ShowDialog(this)!=DialogResult.OK)return;
                if(blocks)ApplyImportedBlocks(dialog.FileName);else ApplyImportedSignals(dialog.FileName);
                SetStatus("CSV načteno a ověřeno: "+dialog.FileName,Muted);
            }
        }

        private void ExportDefinitions(bool blocks)
        {
            // Commits first so the CSV matches what is displayed.
            CommitConfiguration();
            using(SaveFileDialog dialog=new SaveFileDialog{Filter="CSV (*.csv)|*.csv",FileName=blocks?"blocks.csv":"signals.csv"})
            {
                if(dialog.ShowDialog(this)!=DialogResult.OK)return;
                if(blocks)ProfileStore.ExportBlocks(dialog.FileName,profile);else ProfileStore.ExportSignals(dialog.FileName,profile);
            }
            SetStatus("Definice exportovány do CSV.",Muted);
        }

        /// <summary>
        /// async void because it runs as a menu action, and after the first await no exception
        /// could reach TryAction, so all are caught here. IsDisposed is checked because the form
        /// may close while the file is written. Nothing is exported before the first result
        /// arrives.
        /// </summary>
        private async void ExportResults()
        {
            if(lastAttempts.Count==0){SetStatus("Nejsou k dispozici žádné výsledky.",Muted);return;}
            try
            {
                using(SaveFileDialog dialog=new SaveFileDialog{Filter="CSV (*.csv)|*.csv",FileName="mereni-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".csv"})
                {
                    if(dialog.ShowDialog(this)!=DialogResult.OK)return;
                    await ExportSnapshotAsync(dialog.FileName);
                }
            }
            catch(Exception error)
            {
                if(!IsDisposed)SetStatus(error.Message,Color.Firebrick);
            }
        }

        /// <summary>
        /// Allows only one export at a time. The latest attempts are collected on the UI thread in
        /// profile block order, skipping blocks never read, and then written on a pool thread, so
        /// later results cannot change the file.
        /// </summary>
        internal Task ExportSnapshotAsync(string path)
        {
            if(exportTask!=null&&!exportTask.IsCompleted)throw new InvalidOperationException("Jiný export ještě probíhá.");
            List<BlockReadResult> snapshot=profile.Blocks.Where(b=>lastAttempts.ContainsKey(b.Name)).Select(b=>lastAttempts[b.Name]).ToList();
            return CompleteExportAsync(Task.Run(()=>ResultCsv.Export(path,snapshot)),path);
        }

        /// <summary>
        /// Records writer as exportTask so OnFormClosing waits for it. A failed export clears
        /// closeRequested, so a close requested during the export is abandoned and the error stays
        /// visible. exportTask is always cleared. If a close is still requested and no read runs,
        /// Close is called again, and this time it passes the export check.
        /// </summary>
        internal async Task CompleteExportAsync(Task writer,string path)
        {
            exportTask=writer;
            if(!IsDisposed)SetStatus("Exportuji výsledky…",Muted);
            try
            {
                await writer;
                if(!IsDisposed)SetStatus("Výsledky exportovány: "+path,Muted);
            }
            catch{closeRequested=false;throw;}
            finally
            {
                exportTask=null;
                if(closeRequested&&!running&&!IsDisposed)Close();
            }
        }

        /// <summary>
        /// Suggests a new time-stamped name down to milliseconds, since ReadAsync refuses to log
        /// into an existing file. Choosing a file also switches logging on.
        /// </summary>
        private void ChooseLogFile()
        {
            using(SaveFileDialog dialog=new SaveFileDialog{Filter="CSV (*.csv)|*.csv",FileName="modbus-"+DateTime.Now.ToString("yyyyMMdd-HHmmss-fff")+".csv",Title="Nový soubor pro záznam"})
                if(dialog.ShowDialog(this)==DialogResult.OK){logPathBox.Text=dialog.FileName;loggingBox.Checked=true;}
        }

        private void CopyResults()
        {
            // Tab 0 copies the blocks grid, tab 1 the values grid, tab 4 the binary grid, and any
            // other tab the raw grid.
            DataGridView table=tabs.SelectedIndex==0?blocksGrid:tabs.SelectedIndex==1?valuesGrid:tabs.SelectedIndex==4?binaryGrid:rawGrid;
            if(table.Rows.Count==0)return;
            StringBuilder text=new StringBuilder();
            // The output is tab-separated with a header line; hidden columns are skipped and
            // values use the current culture.
            text.AppendLine(string.Join("\t",table.Columns.Cast<DataGridViewColumn>().Where(c=>c.Visible).Select(c=>c.HeaderText)));
            foreach(DataGridViewRow row in table.Rows)
            {
                var cells=row.Cells.Cast<DataGridViewCell>().Where(c=>c.OwningColumn.Visible)
                    .Select(c=>Convert.ToString(c.Value,CultureInfo.CurrentCulture));
                text.AppendLine(string.Join("\t",cells));
            }
            Clipboard.SetText(text.ToString());SetStatus("Tabulka zkopírována do schránky.",Muted);
        }

        /// <summary>
        /// Passes repeat to BlockReader.RunAsync, which reads the enabled blocks until it finishes,
        /// fails or is cancelled. Returns at once if a read is already running. The preparation
        /// phase reports errors and returns before anything is locked. An empty log path opens the
        /// file dialog, and cancelling that dialog ends the call silently.
        /// </summary>
        private async Task ReadAsync(bool repeat)
        {
            if(running)return;
            ToolProfile snapshot;CancellationTokenSource cancellation;CsvSessionLogger activeLogger=null;
            try
            {
                CommitConfiguration();ProfileStore.Validate(profile);
                if(!profile.Blocks.Any(b=>b.Enabled))throw new InvalidOperationException("Zapněte alespoň jeden blok.");
                if(loggingBox.Checked)
                {
                    if(string.IsNullOrWhiteSpace(logPathBox.Text))ChooseLogFile();
                    if(string.IsNullOrWhiteSpace(logPathBox.Text))return;
                    if(File.Exists(logPathBox.Text))throw new IOException("Pro záznam vyberte nový soubor; existující historie se nepřepisuje.");
                }
                // The reader gets a clone, so nothing done to profile during the run can affect
                // it.
                snapshot=ProfileStore.Clone(profile);
            }
            catch(Exception error){SetStatus(error.Message,Color.Firebrick);return;}
            // runCancellation lets StopReading, Dispose and OnFormClosing cancel this run.
            cancellation=new CancellationTokenSource();runCancellation=cancellation;
            // Use a local logger for the whole background cycle; its final flush is
            // awaited below without blocking the window.
            if(loggingBox.Checked)activeLogger=new CsvSessionLogger(logPathBox.Text.Trim());
            // logger is the field RefreshLiveState polls for failures. Resetting lastLoggerFailure
            // lets a new failure be reported once.
            logger=activeLogger;lastLoggerFailure=null;
            logStatusLabel.Text=activeLogger==null?"Záznam je vypnutý.":"Záznam běží…";logStatusLabel.ForeColor=Muted;
            SetRunning(true);
            // Break the trend line after a STOP/restart so no interpolated curve
            // crosses the inactive period.
            graphs.AddGap(DateTime.UtcNow);
            SetStatus(repeat?"Opakované čtení běží. Chyba bloku nezastaví další bloky.":"Čtu všechny zapnuté bloky…",Blue);
            bool stoppedByUser=false;
            try
            {
                // The callback runs on the reader's thread. It queues the result for logging and
                // posts ApplyResult to the UI thread with BeginInvoke. The handle check avoids
                // posting before a handle exists or after teardown. An InvalidOperationException
                // from a form disposed between the check and the call is ignored. The outer await
                // has no ConfigureAwait, so the code after it resumes on the UI thread.
                await Task.Run(async()=>await new BlockReader().RunAsync(snapshot,repeat,delegate(BlockReadResult result)
                {
                    // The logger is captured per run, so it stays valid after STOP.
                    if(activeLogger!=null)activeLogger.TryEnqueue(result);
                    if(!IsDisposed&&IsHandleCreated)
                        try{BeginInvoke((Action)delegate{if(!IsDisposed)ApplyResult(result);});}
                        catch(InvalidOperationException)when(IsDisposed){}
                },cancellation.Token).ConfigureAwait(false));
                if(!IsDisposed)SetStatus("Hotovo. Všechny zapnuté bloky byly zpracovány; případné chyby jsou uvedené u bloků.",Muted);
            }
            catch(OperationCanceledException)
            {
                // Cancellation from the stop button, Escape or a close request ends up here and is
                // reported as a stop, not as an error.
                stoppedByUser=true;
                if(!IsDisposed)SetStatus("Čtení zastaveno. Zobrazeny poslední úspěšné hodnoty a jejich časy.",Muted);
            }
            catch(Exception error)
            {
                if(!IsDisposed)SetStatus("Čtení skončilo: "+error.Message,Color.Firebrick);
            }
            finally
            {
                // Waits for the logger to write out its queue before disposing it, then shows
                // whether logging finished or stopped with an error. A failure during completion
                // is shown in red instead.
                try{if(activeLogger!=null){if(!IsDisposed)logStatusLabel.Text="Dokončuji zápis…";await activeLogger.CompleteAsync();lastLoggerFailure=activeLogger.Failure;activeLogger.Dispose();logger=null;
                        if(!IsDisposed){logStatusLabel.Text=lastLoggerFailure==null?"Záznam dokončen.":"ZÁZNAM ZASTAVEN: "+lastLoggerFailure;logStatusLabel.ForeColor=lastLoggerFailure==null?Muted:Color.Firebrick;tips.SetToolTip(logStatusLabel,logStatusLabel.Text);}}}
                catch(Exception error){if(!IsDisposed){logStatusLabel.Text="ZÁZNAM ZASTAVEN: "+error.Message;logStatusLabel.ForeColor=Color.Firebrick;}}
                finally{
                    // Runs in every case. It clears the run fields, disposes the token source and
                    // adds a second graph gap. After a stop, it marks binary inputs stale and
                    // turns block states still waiting into stopped. If a close was requested,
                    // Close is retried, and by then running is false.
                    logger=null;
                    runCancellation=null;cancellation.Dispose();
                    if(!IsDisposed)
                    {
                        graphs.AddGap(DateTime.UtcNow);
                        if(stoppedByUser)MarkBinaryStale("měření zastaveno");
                        if(stoppedByUser)foreach(DataGridViewRow row in blocksGrid.Rows)if(CellText(row,"state")=="Čeká")row.Cells["state"].Value="Zastaveno";
                        SetRunning(false);if(closeRequested)Close();
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread for each block result. The blocks row is found by its tag. Its
        /// state shows OK, OK with a signal error when any decoded signal failed, or an error. The
        /// last-success time changes only on success.
        /// </summary>
        private void ApplyResult(BlockReadResult result)
        {
            lastAttempts[result.Block.Name]=result;if(result.Success)lastGood[result.Block.Name]=result;
            DataGridViewRow row=blocksGrid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r=>string.Equals((string)r.Tag,result.Block.Name,StringComparison.OrdinalIgnoreCase));
            if(row!=null)
            {
                bool signalProblem=result.Signals!=null&&result.Signals.Any(s=>!s.Success);
                row.Cells["state"].Value=result.Success?(signalProblem?"OK · chyba signálu":"OK"):"CHYBA";
                row.Cells["state"].Style.ForeColor=result.Success?Color.DarkGreen:Color.Firebrick;
                row.Cells["duration"].Value=result.ElapsedMilliseconds;row.Cells["error"].Value=result.Error??"";row.Cells["error"].ToolTipText=result.Error??"";
                if(result.Success)row.Cells["lastSuccess"].Value=LocalTime(result.TimestampUtc);
            }
            // Only enabled signals of this block are touched. A value is current only when both
            // the block and its sample succeeded. Otherwise the last value and time stay and the
            // quality says stale. The reason is the block error if there is one, then a missing
            // sample, then the sample's own error.
            foreach(DataGridViewRow signalRow in valuesGrid.Rows)
            {
                SignalDefinition definition=(SignalDefinition)signalRow.Tag;
                if(!string.Equals(definition.Block,result.Block.Name,StringComparison.OrdinalIgnoreCase)||!definition.Enabled)continue;
                SignalSample sample=result.Signals==null?null:result.Signals.FirstOrDefault(s=>string.Equals(s.Definition.Key,definition.Key,StringComparison.OrdinalIgnoreCase));
                if(result.Success&&sample!=null&&sample.Success)
                {
                    // Formats with up to ten significant digits in the current culture.
                    // SetChangedValue highlights the cell when its text changed. The UTC time goes
                    // into the time cell's tag for the age tooltip.
                    SetChangedValue(signalRow.Cells["value"],sample.Value.Value.ToString("G10",CultureInfo.CurrentCulture));
                    signalRow.Cells["raw"].Value=sample.RawHex;signalRow.Cells["time"].Value=LocalTime(result.TimestampUtc);signalRow.Cells["time"].Tag=result.TimestampUtc;
                    signalRow.Cells["quality"].Value="OK";
                    signalRow.Cells["quality"].Style.ForeColor=Color.DarkGreen;signalRow.Cells["quality"].ToolTipText="";
                }
                else
                {
                    string reason=result.Error??(sample==null?"Chybí vzorek":sample.Error);
                    signalRow.Cells["quality"].Value="NEAKTUÁLNÍ · "+reason;
                    signalRow.Cells["quality"].Style.ForeColor=Color.Firebrick;
                    // Keep the last successful value and its original timestamp.
                    if(sample!=null&&result.Success)signalRow.Cells["raw"].Value=sample.RawHex;
                    signalRow.Cells["quality"].ToolTipText=reason;
                }
            }
            graphs.Add(result);
            ApplyBinaryResult(result);
            if(string.Equals(Convert.ToString(blockSelector.SelectedItem),result.Block.Name,StringComparison.OrdinalIgnoreCase))ShowRawRegisters();
            // Counts blocks whose newest attempt failed, so a block that recovers stops counting.
            int badBlocks=lastAttempts.Values.Count(r=>!r.Success);
            summaryLabel.Text=string.Format("Cyklus #{0}  ·  blok: {1}  ·  odezva {2} ms  ·  {3:HH:mm:ss}  ·  chybných bloků: {4}",result.CycleId,result.Block.Name,result.ElapsedMilliseconds,result.TimestampUtc.ToLocalTime(),badBlocks);
        }

        /// <summary>
        /// Shows the last successful read of the selected block even after later failures. In that
        /// case the view is marked stale, with the latest error as tooltip. Coils and discrete
        /// inputs (FC01/02) show one 0/1 column; registers show unsigned, signed, hex and bit
        /// columns.
        /// </summary>
        private void ShowRawRegisters()
        {
            string name=Convert.ToString(blockSelector.SelectedItem);
            BlockReadResult result;
            if(string.IsNullOrEmpty(name)||!lastGood.TryGetValue(name,out result))
            { rawGrid.Rows.Clear();rawStatusLabel.Text="Žádné úspěšné hodnoty.";UpdateCreateBitsButton();return; }
            BlockReadResult latest;lastAttempts.TryGetValue(name,out latest);
            bool stale=latest!=null&&!latest.Success;
            rawStatusLabel.Text=(stale?"NEAKTUÁLNÍ · ":"")+"Poslední úspěch: "+LocalTime(result.TimestampUtc);
            rawStatusLabel.ForeColor=stale?Color.Firebrick:Muted;
            tips.SetToolTip(rawStatusLabel,stale?latest.Error:"Surové registry posledního úspěšného čtení.");
            bool boolean=result.Block.Function==1||result.Block.Function==2;
            rawGrid.Columns["unsigned"].HeaderText=boolean?"Stav · 0/1":"UInt16 · DEC";
            rawGrid.Columns["signed"].Visible=rawGrid.Columns["hex"].Visible=rawGrid.Columns["bits"].Visible=!boolean;
            int rows=boolean?result.Bits.Length:result.Registers.Length;
            // Rows are rebuilt only when the count changes. Existing cells keep their old text, so
            // SetChangedValue can highlight what changed.
            if(rawGrid.Rows.Count!=rows){rawGrid.Rows.Clear();rawGrid.Rows.Add(rows);}
            for(int i=0;i<rows;i++)
            {
                DataGridViewRow row=rawGrid.Rows[i];
                // Addresses are absolute, the block address plus the offset: a block at 100 shows
                // 100, 101 and so on.
                row.Cells[0].Value=(result.Block.Address+i).ToString(CultureInfo.InvariantCulture);
                if(boolean)SetChangedValue(row.Cells[1],result.Bits[i]?"1":"0");
                else
                {
                    ushort value=result.Registers[i];
                    SetChangedValue(row.Cells[1],value.ToString(CultureInfo.InvariantCulture));
                    // The cast reinterprets the bits: 65535 shows -1 and 32768 shows -32768.
                    SetChangedValue(row.Cells[2],((short)value).ToString(CultureInfo.InvariantCulture));
                    SetChangedValue(row.Cells[3],"0x"+value.ToString("X4",CultureInfo.InvariantCulture));
                    // The binary text is padded to 16 digits and split into high and low byte; for
                    // example 0x1234 gives 00010010 00110100.
                    string bits=Convert.ToString(value,2).PadLeft(16,'0');SetChangedValue(row.Cells[4],bits.Substring(0,8)+" "+bits.Substring(8));
                }
            }
            UpdateCreateBitsButton();
        }

        /// <summary>
        /// The bit button needs an idle form, a selected FC03/FC04 block and a selected register
        /// row.
        /// </summary>
        private void UpdateCreateBitsButton()
        {
            ReadBlock block=profile==null?null:profile.Blocks.FirstOrDefault(b=>string.Equals(b.Name,Convert.ToString(blockSelector.SelectedItem),StringComparison.OrdinalIgnoreCase));
            createBitsButton.Enabled=!running&&block!=null&&(block.Function==3||block.Function==4)&&rawGrid.CurrentRow!=null;
        }

        /// <summary>
        /// Follows the same current-or-stale rule as the value rows. A nonzero value is active. On
        /// failure the last state text stays but turns dark gold.
        /// </summary>
        private void ApplyBinaryResult(BlockReadResult result)
        {
            foreach(DataGridViewRow row in binaryGrid.Rows)
            {
                SignalDefinition definition=(SignalDefinition)row.Tag;
                if(!definition.Enabled||!string.Equals(definition.Block,result.Block.Name,StringComparison.OrdinalIgnoreCase))continue;
                SignalSample sample=result.Signals==null?null:result.Signals.FirstOrDefault(s=>string.Equals(s.Definition.Key,definition.Key,StringComparison.OrdinalIgnoreCase));
                if(result.Success&&sample!=null&&sample.Success)
                {
                    bool active=sample.Value.Value!=0;
                    SetChangedValue(row.Cells["state"],active?"●  1 · Aktivní":"○  0 · Neaktivní");
                    row.Cells["state"].Style.ForeColor=active?Color.FromArgb(18,130,87):Muted;
                    row.Cells["time"].Value=LocalTime(result.TimestampUtc);row.Cells["time"].Tag=result.TimestampUtc;
                    row.Cells["quality"].Value="OK";row.Cells["quality"].Style.ForeColor=Color.DarkGreen;row.Cells["quality"].ToolTipText="";
                }
                else
                {
                    string reason=result.Error??(sample==null?"Chybí vzorek":sample.Error);
                    row.Cells["state"].Style.ForeColor=Color.DarkGoldenrod;row.Cells["quality"].Value="NEAKTUÁLNÍ · "+reason;
                    row.Cells["quality"].Style.ForeColor=Color.Firebrick;row.Cells["quality"].ToolTipText=reason;
                }
            }
        }

        /// <summary>
        /// After a stop, flags as stale every binary row of an enabled signal in an enabled block.
        /// Rows that are disabled keep their text.
        /// </summary>
        private void MarkBinaryStale(string reason)
        {
            foreach(DataGridViewRow row in binaryGrid.Rows)
            {
                SignalDefinition definition=(SignalDefinition)row.Tag;
                if(!definition.Enabled||!profile.Blocks.Any(b=>b.Enabled&&string.Equals(b.Name,definition.Block,StringComparison.OrdinalIgnoreCase)))continue;
                row.Cells["state"].Style.ForeColor=Color.DarkGoldenrod;row.Cells["quality"].Value="NEAKTUÁLNÍ · "+reason;
                row.Cells["quality"].ToolTipText=reason;
                row.Cells["quality"].Style.ForeColor=Color.Firebrick;
            }
        }

        /// <summary>
        /// Formats UTC as local day.month. hours:minutes:seconds.milliseconds with invariant
        /// digits.
        /// </summary>
        private static string LocalTime(DateTime utc){return utc.ToLocalTime().ToString("dd.MM. HH:mm:ss.fff",CultureInfo.InvariantCulture);}

        /// <summary>
        /// Highlights only a real change of a non-empty cell, so first values and rewrites of the
        /// same text stay plain. The tag stores the change time, and RefreshLiveState clears the
        /// highlight after 1.2 s. With the 200 ms timer, a highlight lasts about 1.2–1.4 s.
        /// </summary>
        private static void SetChangedValue(DataGridViewCell cell,string value)
        {
            string previous=Convert.ToString(cell.Value);
            if(!string.IsNullOrEmpty(previous)&&previous!=value)
            {
                cell.Style.BackColor=Color.FromArgb(255,242,183);
                cell.Tag=DateTime.UtcNow;
            }
            cell.Value=value;
        }

        /// <summary>
        /// Redraws the graphs, updates the age tooltips of time cells and clears expired highlights
        /// in the value, raw and binary grids. It then shows any new logger failure once.
        /// </summary>
        private void RefreshLiveState()
        {
            graphs.Render();
            DateTime now=DateTime.UtcNow;
            foreach(DataGridView table in new[]{valuesGrid,rawGrid,binaryGrid})
                foreach(DataGridViewRow row in table.Rows)
                    foreach(DataGridViewCell cell in row.Cells)
                    {
                        // Time cells use their tag for the sample time, not for a highlight, so
                        // they are skipped before the expiry check that would clear it.
                        if(cell.OwningColumn.Name=="time")
                        {
                            if(cell.Tag is DateTime)cell.ToolTipText="Stáří úspěšného vzorku: "+(now-(DateTime)cell.Tag).TotalSeconds.ToString("F1",CultureInfo.CurrentCulture)+" s";
                            continue;
                        }
                        if(cell.Tag is DateTime&&(now-(DateTime)cell.Tag).TotalSeconds>1.2){cell.Style.BackColor=Color.Empty;cell.Tag=null;}
                    }
            // Compares against the last failure shown, so the label changes once per new failure
            // message.
            if(logger!=null&&logger.Failure!=null&&logger.Failure!=lastLoggerFailure)
            {
                lastLoggerFailure=logger.Failure;
                logStatusLabel.Text="ZÁZNAM ZASTAVEN: "+lastLoggerFailure;
                logStatusLabel.ForeColor=Color.Firebrick;
                tips.SetToolTip(logStatusLabel,logStatusLabel.Text);
            }
        }

        /// <summary>
        /// Handles only the graph checkbox (column 0), and not while loading, which also covers its
        /// own revert below. Other keys are counted without this signal, so re-ticking an existing
        /// one is not counted twice. Example: three other graphs plus this one make four and are
        /// accepted, while four others plus this one are reverted. The change goes straight into
        /// profile and the graphs and marks the profile unsaved, without setting draftChanged.
        /// </summary>
        private void OnGraphSelectionChanged(object sender,DataGridViewCellEventArgs e)
        {
            if(loading||e.RowIndex<0||e.ColumnIndex!=0)return;
            DataGridViewRow row=valuesGrid.Rows[e.RowIndex];
            SignalDefinition signal=(SignalDefinition)row.Tag;
            bool selected=Convert.ToBoolean(row.Cells[0].Value);
            List<string> selectedKeys=profile.GraphSignals.Where(k=>!string.Equals(k,signal.Key,StringComparison.OrdinalIgnoreCase)).ToList();
            if(selected&&selectedKeys.Count>=4)
            {
                loading=true;row.Cells[0].Value=false;loading=false;
                SetStatus("Lze vybrat nejvýše čtyři grafy. Nejprve vypněte jiný signál.",Color.Firebrick);return;
            }
            if(selected)selectedKeys.Add(signal.Key);
            profile.GraphSignals=selectedKeys;graphs.Configure(profile);MarkDirty();
        }

        /// <summary>
        /// Locks or unlocks everything registered as configuration, plus the blocks grid and the
        /// read buttons; the stop button always takes the opposite state.
        /// </summary>
        private void SetRunning(bool value)
        {
            running=value;
            foreach(Control control in configurationControls)control.Enabled=!value;
            foreach(ToolStripItem item in configurationMenuItems)item.Enabled=!value;
            blocksGrid.ReadOnly=value;
            readButton.Enabled=pollButton.Enabled=!value;stopButton.Enabled=value;
            UpdateCreateBitsButton();
        }

        /// <summary>
        /// Does nothing without a run. The stop button is disabled at once so it cannot be pressed
        /// again. The run's finally block re-enables the controls once the reader has actually
        /// stopped.
        /// </summary>
        private void StopReading()
        {
            if(runCancellation==null)return;
            stopButton.Enabled=false;SetStatus("Zastavuji čtení…",Muted);runCancellation.Cancel();
        }

        /// <summary>
        /// A close during a read or export is cancelled and remembered in closeRequested; ReadAsync
        /// or CompleteExportAsync calls Close again when they finish. Otherwise unsaved changes are
        /// offered for saving, and cancelling that prompt clears the request.
        /// </summary>
        private void OnFormClosing(object sender,FormClosingEventArgs e)
        {
            if(running)
            {
                e.Cancel=true;closeRequested=true;StopReading();return;
            }
            if(exportTask!=null&&!exportTask.IsCompleted)
            {
                e.Cancel=true;closeRequested=true;SetStatus("Čekám na dokončení exportu před zavřením…",Muted);return;
            }
            if(!ConfirmDiscard()){e.Cancel=true;closeRequested=false;}
        }
    }
}
