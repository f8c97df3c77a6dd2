/*
 * Builds the window a user sees when getting remote help: a one-time tab that takes a 12-digit
 * key, an unattended-setup tab that takes an enrollment invitation, and a footer with status text
 * and a stop button. Joining enrolls the device on a worker thread and then hands the result and
 * this form to an AgentConnection. The public Consent, SessionStarted, Notify and Convert methods
 * can be called from other threads and move their work onto the UI thread with BeginInvoke. The
 * stopping and ending flags are shared by Join, Stop, those methods and FinishSession, so that a
 * stopped or ending session declines new consent and the form closes four seconds after
 * FinishSession begins.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Reflection;

namespace LanleNia {
  internal class SupportForm:Form {
    static readonly Color Purple=Color.FromArgb(126,48,132); static readonly Color Ink=Color.FromArgb(30,41,59); static readonly Color Muted=Color.FromArgb(100,116,139);
    private readonly string serverAddress; private readonly MaskedTextBox code; private readonly TextBox enrollment; private readonly Label status;
    /// <summary>
    /// stopping makes pending consent resolve false and suppresses new work, fitting keeps
    /// FitCompactLayout from re-entering when its own resizing raises layout events, and ending
    /// marks that FinishSession has begun so it runs once and Join's cleanup leaves the controls
    /// disabled. connection is set only while Join runs a session.
    /// </summary>
    private readonly Button connect,install,stop; private readonly TabControl tabs; private readonly TableLayoutPanel layout; private AgentConnection connection; private bool stopping,fitting,ending; private Form consentDialog; private SupportSessionForm sessionNotice; private string activeTechnician; private string activeOrganization; private bool unattendedInstalled; private Label tagline; private PictureBox brandLogo;

    public SupportForm(string initialServer) {
      // The mask takes three groups of four digits; with literals excluded, Text holds only the 12
      // digits for Wire.SupportKey, while copying keeps the spaces.
      code=new MaskedTextBox("0000 0000 0000"){Name="SupportKey",TextMaskFormat=MaskFormat.ExcludePromptAndLiterals,CutCopyMaskFormat=MaskFormat.IncludeLiterals,TextAlign=HorizontalAlignment.Center,Font=new Font("Consolas",22F),Dock=DockStyle.Fill,AccessibleName="12-digit support key",TabIndex=0};
      enrollment=new TextBox{Name="EnrollmentInvitation",MaxLength=100,Dock=DockStyle.Fill,AccessibleName="Unattended enrollment invitation"};
      status=new Label{Name="Status",AutoSize=true,Dock=DockStyle.Fill,ForeColor=Muted,Margin=new Padding(0,0,0,12)};
      connect=new Button{Name="JoinSupport",Text="Join support",Dock=DockStyle.Fill,Height=44,TabIndex=1}; install=new Button{Name="InstallUnattended",Text="Install unattended",Dock=DockStyle.Fill,Height=44}; stop=new Button{Name="StopAccess",Text="Stop access",Dock=DockStyle.Fill,Height=42,Enabled=false};
      tabs=new TabControl{Name="SupportModes",Dock=DockStyle.Fill,Padding=new Point(16,10)}; layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Padding=new Padding(24),BackColor=Color.White};
      SuspendLayout();
      // Any server other than the one fixed address makes the constructor throw, so the form is
      // never built for it.
      serverAddress=Wire.ValidateServer(initialServer); if(serverAddress!="https://manager.example")throw new InvalidOperationException("This helper is configured for a different support server");
      AutoScaleDimensions=new SizeF(96F,96F); AutoScaleMode=AutoScaleMode.Dpi; Font=new Font("Segoe UI",10F); ForeColor=Ink; Text="GARTEDOR Fiber | Remote Support 0.1.11"; ClientSize=new Size(520,680); MinimumSize=new Size(480,540); StartPosition=FormStartPosition.CenterScreen; BackColor=Color.White;
      layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.Percent,100)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      TableLayoutPanel header=Stack(); header.Margin=new Padding(0,0,0,16);
      // With no embedded logo, a text heading takes its place and brandLogo stays null, which
      // makes FitCompactLayout return without changes.
      using(var resource=Assembly.GetExecutingAssembly().GetManifestResourceStream("LanleNia.BrandLogo")){
        if(resource!=null){
          using(var image=Image.FromStream(resource)){
            // The decoded image is copied into a new Bitmap so the stream and the original can be
            // disposed here; the copy is disposed together with the PictureBox.
            var picture=new PictureBox{Name="BrandLogo",Image=new Bitmap(image),Width=210,Height=66,SizeMode=PictureBoxSizeMode.Zoom,Margin=new Padding(0,0,0,8)}; brandLogo=picture; picture.Disposed+=delegate{picture.Image.Dispose();}; Add(header,picture);
          }
        } else Add(header,TextLabel("GARTEDOR Fiber",22,FontStyle.Bold,Purple));
      }
      tagline=TextLabel("A helping hand, when you need it.",16,FontStyle.Bold,Ink); Add(header,tagline);
      layout.Controls.Add(header,0,0);
      TabPage one=Page("One-time support"); TableLayoutPanel oneStack=Stack();
      Add(oneStack,TextLabel("Enter your support key",16,FontStyle.Bold,Ink)); Add(oneStack,TextLabel("Your GARTEDOR technician will give you 12 numbers. Enter them below.",10,FontStyle.Regular,Muted));
      code.Margin=new Padding(0,10,0,12); Add(oneStack,code); StyleButton(connect,true); Add(oneStack,connect);
      Add(oneStack,TextLabel("You approve the technician before screen sharing starts. Nothing is installed for a one-time session.",10,FontStyle.Regular,Muted)); one.Controls.Add(oneStack);
      TabPage setup=Page("Unattended setup"); TableLayoutPanel setupStack=Stack();
      Add(setupStack,TextLabel("Set up ongoing support",16,FontStyle.Bold,Ink)); Add(setupStack,TextLabel("Use this only when your organization has asked you to install unattended access.",10,FontStyle.Regular,Muted));
      Add(setupStack,TextLabel("Enrollment invitation",10,FontStyle.Bold,Ink)); enrollment.Margin=new Padding(0,0,0,14); Add(setupStack,enrollment);
      StyleButton(install,true); Add(setupStack,install); Add(setupStack,TextLabel("Authorized technicians can connect in the future. Installation requires your approval and Windows administrator permission.",10,FontStyle.Regular,Muted)); setup.Controls.Add(setupStack);
      tabs.TabPages.Add(one); tabs.TabPages.Add(setup); tabs.Margin=new Padding(0,0,0,16); layout.Controls.Add(tabs,0,1);
      TableLayoutPanel footer=Stack(); footer.Padding=new Padding(0,12,0,0); Add(footer,status); StyleButton(stop,false); stop.ForeColor=Color.FromArgb(153,27,27); Add(footer,stop); layout.Controls.Add(footer,0,2);
      Controls.Add(layout); SetStatus("Ready when you are. Only join support with a technician you know.");
      // Enter presses the button of whichever tab is visible.
      AcceptButton=connect; tabs.SelectedIndexChanged+=delegate{AcceptButton=tabs.SelectedIndex==0?connect:install;};
      connect.Click+=async delegate{await Join();};
      // Closing runs Stop so a live connection ends, and once closed any open consent dialog or
      // session notice is closed too.
      install.Click+=delegate{Install();}; stop.Click+=delegate{Stop();}; FormClosing+=delegate{Stop();}; FormClosed+=delegate{if(consentDialog!=null)consentDialog.Close();if(sessionNotice!=null)sessionNotice.CloseWithApplication();};
      ResumeLayout(true);
    }

    static TableLayoutPanel Stack(){TableLayoutPanel p=new TableLayoutPanel{ColumnCount=1,RowCount=0,Dock=DockStyle.Top,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Margin=Padding.Empty};p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));return p;}
    static TabPage Page(string title){return new TabPage(title){BackColor=Color.White,Padding=new Padding(18),AutoScroll=true};}
    /// <summary>
    /// Each call adds one auto-sized row and bumps RowCount, so controls stack top to bottom in
    /// call order.
    /// </summary>
    static void Add(TableLayoutPanel panel,Control control){panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));panel.Controls.Add(control,0,panel.RowCount++);}
    static Label TextLabel(string text,float size,FontStyle style,Color color){return new Label{Text=text,AutoSize=true,Dock=DockStyle.Fill,Font=new Font("Segoe UI",size,style),ForeColor=color,Margin=new Padding(0,0,0,12)};}
    static void StyleButton(Button button,bool primary){
      button.Font=new Font("Segoe UI",11F,FontStyle.Bold);button.FlatStyle=FlatStyle.Flat;button.FlatAppearance.BorderSize=1;
      button.FlatAppearance.BorderColor=primary?Purple:Color.FromArgb(203,213,225);button.BackColor=primary?Purple:Color.White;
      button.ForeColor=primary?Color.White:Ink;button.UseVisualStyleBackColor=false;button.Cursor=Cursors.Hand;button.Margin=new Padding(0,0,0,14);
    }
    /// <summary>
    /// Keeps the window inside the screen's working area less 32 px, with floors of 300 by 360. For
    /// a 1024 by 600 working area the limit is 992 by 568, so the minimum stays 480 by 540 and the
    /// 680 height shrinks to 568.
    /// </summary>
    protected override void OnLoad(EventArgs e){base.OnLoad(e);Rectangle work=Screen.FromControl(this).WorkingArea;Size available=new Size(Math.Max(300,work.Width-32),Math.Max(360,work.Height-32));MinimumSize=new Size(Math.Min(MinimumSize.Width,available.Width),Math.Min(MinimumSize.Height,available.Height));Size=new Size(Math.Min(Width,available.Width),Math.Min(Height,available.Height));FitCompactLayout();}
    protected override void OnShown(EventArgs e){
      base.OnShown(e);
      // Focus is posted so it runs after showing finishes; it is skipped when the setup tab is
      // selected or the session is already ending.
      BeginInvoke(new Action(delegate{
        if(IsDisposed||ending||tabs.SelectedIndex!=0||!code.CanFocus)return;
        code.Focus();code.Select(0,0);
      }));
    }
    protected override void OnSizeChanged(EventArgs e){base.OnSizeChanged(e);FitCompactLayout();}
    protected override void OnFontChanged(EventArgs e){base.OnFontChanged(e);FitCompactLayout();}
    void FitCompactLayout(){
      if(fitting||tagline==null||brandLogo==null)return;
      fitting=true;
      try{
        // scale combines DPI against 96 and font size against 10 pt. At 144 DPI and 10 pt it is
        // 1.5; a client height of 900 is 600 logical, below 640, so the tagline hides, the logo
        // becomes 255 by 79 and padding 24.
        float scale=(CurrentAutoScaleDimensions.Height/96F)*(Font.Size/10F);
        bool compact=ClientSize.Height/scale<640F;
        tagline.Visible=!compact;
        brandLogo.Size=new Size((int)((compact?170:210)*scale),(int)((compact?53:66)*scale));
        layout.Padding=new Padding((int)((compact?16:24)*scale));
      }finally{fitting=false;}
    }
    void SetStatus(string text){status.Text=text;}
    async Task Join(){
      string key;
      // An invalid key only shows the error and refocuses the box; no control is disabled yet.
      try{key=Wire.SupportKey(code.Text);}catch(Exception error){SetStatus(error.Message);code.Focus();return;}
      // stopping is cleared so a Stop from an earlier session cannot cancel this one.
      stopping=false;connect.Enabled=false;install.Enabled=false;code.Enabled=false;stop.Enabled=true;
      try{
        SetStatus("Connecting to GARTEDOR Fiber...");
        Dictionary<string,object> offer=await Task.Run(delegate(){return DeviceIdentity.Enroll(serverAddress,key,true);});
        // If Stop ran or the form closed during enrollment, no connection is made and finally
        // re-enables the controls.
        if(stopping||IsDisposed)return;
        connection=new AgentConnection(offer,false,this);
        SetStatus("Waiting for your technician. You will be asked to approve their access.");
        // Run blocks a worker thread for the whole session; Join reaches FinishSession once it
        // returns or throws.
        await Task.Run(delegate(){return connection.Run();});
        if(IsDisposed)return;
        await FinishSession();
      }catch(Exception error){
        AgentLog.Write(false,"support.failed",error);
        // If a connection existed, FinishSession starts without being awaited and still closes the
        // form after its delay; otherwise the status shows either the stop message or the text
        // from ServerTrust.ConnectionError.
        if(!IsDisposed)
          if(connection!=null)
            FinishSession();
          else
            SetStatus(stopping?"Access stopped.":ServerTrust.ConnectionError(error));
      }finally{
        connection=null;
        // Controls come back only when no session is ending, because FinishSession keeps them
        // disabled until the form closes.
        if(!IsDisposed&&!ending){connect.Enabled=true;install.Enabled=true;code.Enabled=true;stop.Enabled=false;}
      }
    }
    void Install(){
      try{
        if(string.IsNullOrWhiteSpace(enrollment.Text)){SetStatus("Paste the unattended enrollment invitation from your organization.");enrollment.Focus();return;}
        // Nothing is requested unless the user answers Yes; errors from RequestInstall are shown
        // as status text.
        DialogResult allow=MessageBox.Show(this,"Install persistent remote access for the organization that issued this invitation? Authorized technicians can connect later without a support key. Windows will request administrator permission.","Install LanleNia",MessageBoxButtons.YesNo,MessageBoxIcon.Question);
        if(allow!=DialogResult.Yes)return;
        Installer.RequestInstall(serverAddress,enrollment.Text.Trim(),false);
        SetStatus("Windows installation requested. The installer will report its result.");
      }catch(Exception error){
        SetStatus(error.Message);
      }
    }
    /// <summary>
    /// Returns a task that resolves to the dialog's Approved value when it closes, or false at once
    /// when stopping or disposed. The check repeats on the UI thread because Stop may run before
    /// the posted work does.
    /// </summary>
    public Task<bool> Consent(string technician,string organization,bool control){
      if(stopping||IsDisposed)return Task.FromResult(false);
      TaskCompletionSource<bool> result=new TaskCompletionSource<bool>();
      BeginInvoke(new Action(delegate{
        if(stopping||IsDisposed){result.TrySetResult(false);return;}
        if(WindowState==FormWindowState.Minimized)WindowState=FormWindowState.Normal;
        var dialog=new SupportConsentForm(technician,organization,control);
        consentDialog=dialog;
        // consentDialog is cleared only if it still refers to this dialog, so a newer dialog stays
        // tracked.
        dialog.FormClosed+=delegate{result.TrySetResult(dialog.Approved);if(ReferenceEquals(consentDialog,dialog))consentDialog=null;dialog.Dispose();};
        dialog.Show(this);dialog.Activate();
      }));
      return result.Task;
    }
    /// <summary>
    /// On the UI thread, locks the tabs, records the technician and organization that Convert later
    /// shows, opens a session notice whose stop action calls Stop, and minimizes this window.
    /// </summary>
    public void SessionStarted(string technician,string organization,bool control){
      if(IsDisposed)return;
      BeginInvoke(new Action(delegate{
        if(IsDisposed||stopping||ending)return;
        SetStatus("Session active with "+technician+" from "+organization+". Use Stop access to disconnect.");
        tabs.Enabled=false; activeTechnician=technician; activeOrganization=organization;
        sessionNotice=new SupportSessionForm(technician,organization,control,new Action(Stop));
        sessionNotice.Show(); sessionNotice.PlaceNear(this);
        WindowState=FormWindowState.Minimized;
      }));
    }
    internal async Task FinishSession(){
      // Setting ending first makes later calls return at once, and setting stopping makes pending
      // consent decline.
      if(ending||IsDisposed)return;ending=true;stopping=true;
      if(consentDialog!=null)consentDialog.Close();
      tabs.Enabled=false;connect.Enabled=false;install.Enabled=false;stop.Enabled=false;
      Text="GARTEDOR Fiber | Session ended";SetStatus("Session ended. Your technician is disconnected and no longer has access. This application will close in 4 seconds.");
      // Replaces the status text when unattended access was installed during this session.
      if(unattendedInstalled)SetStatus("Session ended. This one-time session is disconnected; unattended access remains enabled. Closing in 4 seconds.");
      if(sessionNotice!=null&&!sessionNotice.IsDisposed)sessionNotice.Ended(unattendedInstalled);
      // Close raises FormClosing, which runs Stop on any connection that is still open.
      await Task.Delay(4000);if(!IsDisposed)Close();
    }
    /// <summary>
    /// Messages arriving after the session begins ending are dropped.
    /// </summary>
    public void Notify(string text){if(!IsDisposed)BeginInvoke(new Action(delegate{if(!ending)SetStatus(text);}));}
    /// <summary>
    /// Asks the user, with a consent dialog whose fourth argument is true, whether to convert the
    /// live session to unattended access, then runs the installer on a worker thread using the
    /// server and invitation from message. completed always receives the outcome, false when
    /// declined, skipped or failed.
    /// </summary>
    public void Convert(Dictionary<string,object> message,Action<bool> completed){
      BeginInvoke(new Action(async delegate{
        bool installed=false;
        // The dialog is owned by the session notice when it is open, since the main window is
        // minimized during a session.
        Form owner=sessionNotice!=null&&!sessionNotice.IsDisposed?(Form)sessionNotice:this;
        try{
          // Returning here still runs finally, so completed receives false.
          if(stopping||ending||IsDisposed)return;
          var choice=new TaskCompletionSource<bool>();
          var dialog=new SupportConsentForm(activeTechnician,activeOrganization,true,true);
          consentDialog=dialog;
          dialog.FormClosed+=delegate{choice.TrySetResult(dialog.Approved);if(ReferenceEquals(consentDialog,dialog))consentDialog=null;dialog.Dispose();};
          dialog.Show(owner);dialog.Activate();
          bool approved=await choice.Task;
          if(approved&&!stopping&&!ending){
            if(sessionNotice!=null&&!sessionNotice.IsDisposed)sessionNotice.SetupProgress("Setting up unattended access. Approve Windows administrator permission to continue.");
            installed=await Task.Run(delegate{return Installer.RequestInstall(Wire.Str(message,"server"),Wire.Str(message,"invitation"),true);});
            unattendedInstalled=installed;
          }
          if(!IsDisposed&&!ending&&sessionNotice!=null&&!sessionNotice.IsDisposed)sessionNotice.SetupProgress(installed?"Unattended access is enabled. Stop access ends this session, but does not uninstall it.":"Unattended setup was not completed. Your current support session continues.");
        }catch(Exception error){
          AgentLog.Write(false,"conversion.failed",error);
          if(!IsDisposed&&!ending&&sessionNotice!=null&&!sessionNotice.IsDisposed)sessionNotice.SetupProgress("Unattended setup was cancelled or failed. Your current session continues.");
        }finally{
          completed(installed);
        }
      }));
    }
    /// <summary>
    /// Does not close the form: it marks stopping, which declines later consent, and asks any live
    /// connection to stop so Join can continue.
    /// </summary>
    void Stop(){stopping=true;if(connection!=null)connection.Stop();if(!IsDisposed)SetStatus("Access stopped.");
    }
  }
}
