using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

internal static class ProductCredit {
  public const string Owner="陳大同";
  public const string Copyright="© 2026 "+Owner+"　版權所有";
  public const string Website="https://codebook.example/index.php";
  public const string Email="author@codebook.example";
  public static Control Footer() {
    var footer=new FlowLayoutPanel{Name="ProductCreditFooter",Dock=DockStyle.Bottom,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=true,Padding=new Padding(16,3,16,3),Margin=Padding.Empty,BackColor=UiTheme.Background,Font=new Font("Microsoft JhengHei UI",8.5F)};
    footer.Controls.Add(new Label{Name="CopyrightOwner",Text=Copyright,AccessibleName="軟體開發與所有權："+Owner,AutoSize=true,ForeColor=UiTheme.Muted,Margin=new Padding(0,0,16,0)});
    footer.Controls.Add(Link("CopyrightWebsite","網站：codebook.example",Website));
    footer.Controls.Add(Link("CopyrightEmail","聯絡："+Email,"mailto:"+Email));
    return footer;
  }
  static LinkLabel Link(string name,string text,string destination) {
    var link=new LinkLabel{Name=name,Text=text,AutoSize=true,LinkBehavior=LinkBehavior.HoverUnderline,LinkColor=UiTheme.Teal,ActiveLinkColor=UiTheme.Navy,VisitedLinkColor=UiTheme.Teal,Margin=new Padding(0,0,16,0),AccessibleDescription=destination,TabStop=true};
    // The link area covers the whole text.
    link.Links.Add(0,text.Length,destination);
    // UseShellExecute lets the system's default handler open the web address or mailto target; if
    // launching fails, a message box opens over the link's form.
    link.LinkClicked+=delegate{try{Process.Start(new ProcessStartInfo(destination){UseShellExecute=true});}catch(Exception ex){MessageBox.Show(link.FindForm(),"無法開啟連結："+destination+"\r\n"+ex.Message,"聯絡資訊");}};
    return link;
  }
}
