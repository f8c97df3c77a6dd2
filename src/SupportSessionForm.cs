using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanleNia {
  /// <summary>
  /// Small notice that stays in view while a session is active, with its own Stop access. It has no
  /// close box: it closes with the application.
  /// </summary>
  internal class SupportSessionForm:Form {
    private readonly Label progress; private readonly Button stop;
    public SupportSessionForm(string technician,string organization,bool control,Action stopAccess){
      Text="GARTEDOR Fiber | Session active";Font=new Font("Segoe UI",10F);BackColor=Color.White;FormBorderStyle=FormBorderStyle.FixedToolWindow;ControlBox=false;TopMost=true;ShowInTaskbar=false;StartPosition=FormStartPosition.Manual;ClientSize=new Size(340,170);
      var who=new Label{Name="Technician",Text=technician+" from "+organization+(control?" can view and control this computer.":" can view your screen."),Location=new Point(14,12),Size=new Size(312,44)};
      progress=new Label{Name="Progress",Location=new Point(14,60),Size=new Size(312,56),ForeColor=Color.FromArgb(100,116,139)};
      stop=new Button{Name="StopAccess",Text="Stop access",Location=new Point(14,122),Size=new Size(312,36),ForeColor=Color.FromArgb(153,27,27)};stop.Click+=delegate{stopAccess();};
      Controls.Add(who);Controls.Add(progress);Controls.Add(stop);
    }
    /// <summary>
    /// Puts the notice at the bottom right of the screen that shows the given form.
    /// </summary>
    public void PlaceNear(Form form){Rectangle work=Screen.FromControl(form).WorkingArea;Location=new Point(work.Right-Width-16,work.Bottom-Height-16);}
    public void SetupProgress(string text){progress.Text=text;}
    public void Ended(bool unattendedInstalled){Text="GARTEDOR Fiber | Session ended";stop.Enabled=false;progress.Text="Session ended."+(unattendedInstalled?" Unattended access remains enabled.":" Your technician no longer has access.");}
    public void CloseWithApplication(){Close();}
  }
}
