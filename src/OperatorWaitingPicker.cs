/*
 * Builds a borderless, rounded popup in which the operator picks a waiting number from 1 to 15,
 * with numbers in the unavailable set shown disabled. Clicking an enabled number stores it in
 * SelectedNumber, sets DialogResult to OK and closes, while the close button sets Cancel.
 * NumberButtons gives access to each button by its number, and AnchoredLocation computes where to
 * open the popup next to an anchor rectangle.
 */
using System.Drawing.Drawing2D;

namespace RemoteSupport2528;

sealed class OperatorWaitingPicker:Form
{
 internal int SelectedNumber;
 internal readonly Dictionary<int,Button> NumberButtons=[];
 internal static Point AnchoredLocation(Rectangle anchor,Size popup,Rectangle area)
 {
  // Right-aligns the popup with the anchor; Math.Max keeps Clamp's upper bound from dropping below
  // its lower bound when the popup is wider than the area.
  var x=Math.Clamp(anchor.Right-popup.Width,area.Left,Math.Max(area.Left,area.Right-popup.Width));
  // Opens 4 px below the anchor and flips above it on overflow, e.g. area bottom 1080, anchor
  // bottom 1000 and popup height 210 give 1004+210>1080, so y becomes anchor top minus 214.
  var y=anchor.Bottom+4;if(y+popup.Height>area.Bottom)y=anchor.Top-popup.Height-4;
  y=Math.Clamp(y,area.Top,Math.Max(area.Top,area.Bottom-popup.Height));return new(x,y);
 }
 public OperatorWaitingPicker(ISet<int> unavailable)
 {
  SuspendLayout();
  AutoScaleMode=AutoScaleMode.Dpi;
  AutoScaleDimensions=new(96,96);
  Text="대기번호 지정";Icon=AppIcons.Agent;ClientSize=new(440,210);FormBorderStyle=FormBorderStyle.None;StartPosition=FormStartPosition.CenterParent;ShowInTaskbar=false;Padding=new(1);BackColor=Color.FromArgb(203,216,225);Font=OperatorTypography.Create(10);
  HandleCreated+=delegate{ApplyShape();};SizeChanged+=delegate{ApplyShape();};
  void ApplyShape()
  {
   if(Width<1||Height<1)return;
   // The corner radius is 11 px at 96 DPI, scaled to the monitor's DPI; the old region is disposed
   // only after the new one is set.
   using var path=CustomerNumberButton.Rounded(new(0,0,Width,Height),11.0F*MonitorDpi.Of(this)/96);var previous=Region;Region=new(path);previous?.Dispose();
  }
  var table=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,Margin=Padding.Empty,BackColor=Color.White};table.ColumnStyles.Add(new(SizeType.Percent,100));table.RowStyles.Add(new(SizeType.Absolute,30));table.RowStyles.Add(new(SizeType.Absolute,31));table.RowStyles.Add(new(SizeType.Percent,100));table.RowStyles.Add(new(SizeType.Absolute,27));
  var title=new Panel{Dock=DockStyle.Fill,BackColor=Color.FromArgb(0,131,185),Margin=Padding.Empty};var label=new Label{Text="대기번호 지정",Dock=DockStyle.Fill,ForeColor=Color.White,TextAlign=ContentAlignment.MiddleLeft,Padding=new(13,0,0,0),Font=OperatorTypography.Create(10,FontStyle.Bold)};
  var close=new CustomerWindowButton(true){Dock=DockStyle.Right,Width=34,AccessibleName="닫기",BackColor=title.BackColor};
  close.Click+=delegate{DialogResult=DialogResult.Cancel;Close();};
  title.Controls.Add(label);title.Controls.Add(close);table.Controls.Add(title,0,0);
  table.Controls.Add(new Label{Text="파란색 번호를 선택하면 상담원 대기를 시작합니다.",Dock=DockStyle.Fill,Padding=new(15,0,0,0),TextAlign=ContentAlignment.MiddleLeft,ForeColor=Color.FromArgb(85,104,121),Font=OperatorTypography.Create(9),Margin=Padding.Empty},0,1);
  var grid=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=20,RowCount=2,Padding=new(12,3,12,3),Margin=Padding.Empty};for(var i=0;i<20;i++)grid.ColumnStyles.Add(new(SizeType.Percent,5));for(var i=0;i<2;i++)grid.RowStyles.Add(new(SizeType.Percent,50));
  foreach(var number in Enumerable.Range(1,15))
  {
   var slot=number;
   var button=new CustomerNumberButton{Text=number.ToString(),Enabled=!unavailable.Contains(number),Dock=DockStyle.Fill,Margin=new(3,5,3,5),Font=OperatorTypography.Create(13)};
   button.Click+=delegate{SelectedNumber=slot;DialogResult=DialogResult.OK;Close();};
   NumberButtons[slot]=button;
   // Twenty 5% columns with each button spanning two: 1 to 10 fill the top row at columns 0 to 18,
   // and 11 to 15 start at column 5 (15 lands at 13), centring the shorter row.
   var column=number<=10?(number-1)*2:5+(number-11)*2;grid.Controls.Add(button,column,number>10?1:0);grid.SetColumnSpan(button,2);
  }
  table.Controls.Add(grid,0,2);table.Controls.Add(new Label{Text="회색 번호는 이미 사용 중입니다.",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,ForeColor=Color.FromArgb(125,139,151),Font=OperatorTypography.Create(8),Margin=Padding.Empty},0,3);
  Controls.Add(table);ResumeLayout(false);PerformLayout();
 }
}
