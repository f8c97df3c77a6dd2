using System.Drawing;
using System.Windows.Forms;

namespace LanleNia {
  /// <summary>
  /// Asks the user whether the technician may view, or view and control, this computer, or set up
  /// unattended access. Approved is true only after Allow.
  /// </summary>
  internal class SupportConsentForm:Form {
    public bool Approved{get;private set;}
    public SupportConsentForm(string technician,string organization,bool control):this(technician,organization,control,false){}
    public SupportConsentForm(string technician,string organization,bool control,bool conversion){
      Text="GARTEDOR Fiber | Approve access";Font=new Font("Segoe UI",10F);BackColor=Color.White;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;TopMost=true;StartPosition=FormStartPosition.CenterScreen;ClientSize=new Size(420,190);
      string asks=conversion?"set up unattended access, so authorized technicians can connect later without a support key":control?"view and control this computer":"view your screen";
      var question=new Label{Name="Question",Text=technician+" from "+organization+" asks to "+asks+".",Location=new Point(20,20),Size=new Size(380,100)};
      var allow=new Button{Name="Allow",Text="Allow",Location=new Point(196,136),Size=new Size(100,36)};var deny=new Button{Name="Deny",Text="Deny",Location=new Point(304,136),Size=new Size(100,36)};
      allow.Click+=delegate{Approved=true;Close();};deny.Click+=delegate{Close();};
      Controls.Add(question);Controls.Add(allow);Controls.Add(deny);AcceptButton=deny;CancelButton=deny;
    }
  }
}
