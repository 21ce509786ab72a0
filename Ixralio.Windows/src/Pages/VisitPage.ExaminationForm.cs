/*
 * Builds the visit page's complaint detail cards and its examination form, and reads the form back
 * as an exam record. ShowComplaints rebuilds one card per complaint via Motion.Sync, and each
 * editor writes straight into its complaint object and then calls SyncComplaint. BuildExamination
 * creates the collapsible exam groups and stores their controls in page fields (heightBox, signs,
 * heart, lungs and so on), which Examination later reads into an Exam. Text and selection changes
 * in the form call ShowExamination, and weight edits also call ScheduleDoseCheck.
 */
using Ixralio.Windows.Services;
using static Ixralio.Windows.Services.Clinical;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System.Linq;
namespace Ixralio.Windows.Pages;

public sealed partial class VisitPage:Page
{
/// <summary>
/// Refreshes the quick complaints, footer and progress first, then shows MoreDetailsCard only while
/// at least one complaint exists. It returns whatever Motion.Sync returns for the per-complaint
/// builder below.
/// </summary>
List<UIElement> ShowComplaints()
{
ShowQuickComplaints();ShowComplaintFooter();ShowProgress();
// This is computed before the visibility changes, so the fade plays only when the card goes from
// collapsed to visible, such as when the first complaint is added.
var animate=complaints.Count>0&&MoreDetailsCard.Visibility==Visibility.Collapsed;
MoreDetailsCard.Visibility=complaints.Count>0?Visibility.Visible:Visibility.Collapsed;
if(animate)Motion.FadeIn(MoreDetailsCard);
return Motion.Sync(ComplaintDetails,complaints,complaint=>{
var title=new Grid();
var name=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8};
name.Children.Add(new Border{Width=8,Height=8,CornerRadius=new(4),Background=Ui.Brush("#0F2C48"),VerticalAlignment=VerticalAlignment.Center});
name.Children.Add(new TextBlock{Text=complaint.Name,FontSize=15,FontWeight=FontWeights.SemiBold,Foreground=Ui.Brush("#172D49"),VerticalAlignment=VerticalAlignment.Center});
title.Children.Add(name);
var remove=VisitUi.RemoveLink("Remove",false);
// The lambda captures this complaint object, so Remove acts on the instance the card was built
// for.
remove.Click+=(_,_)=>RemoveComplaint(complaint);
title.Children.Add(remove);
var stack=new StackPanel{Spacing=12};
stack.Children.Add(title);
// A follow-up complaint gets only a free-text note. Every other complaint gets the four duration,
// severity, onset and pattern editors.
if(complaint.IsFollowUp){
var note=new TextBox{Text=complaint.Note,PlaceholderText="What is being followed up",AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=68,MaxLength=300,FontSize=14};
AutomationProperties.SetName(note,complaint.Name+" details");
note.TextChanged+=(_,_)=>{complaint.Note=note.Text;SyncComplaint();};
stack.Children.Add(note);
}else{
// The variable is declared as null! first so the change callback can refer to it; the callback
// reads duration.Text only when it fires, after the assignment.
UnitBox duration=null!;
duration=new("e.g. 5",VisitText.DurationUnits,VisitText.Duration,VisitText.SplitDuration,()=>{complaint.Duration=duration.Text;SyncComplaint();},complaint.Name+" duration");
var parsed=complaint.Duration;
// The loaded duration is written back after SetText so complaint.Duration still holds the stored
// value, whatever the change callback wrote while the box was being filled.
duration.SetText(parsed);complaint.Duration=parsed;
var severity=Select(VisitText.Severities,complaint.Name+" severity");
// IndexOf returns -1 for a value not in the list, such as an empty severity, and Math.Max turns
// that into 0, the first entry.
severity.SelectedIndex=Math.Max(0,Array.IndexOf<string>(VisitText.Severities,complaint.Severity));
// Index 0 is stored as an empty string, so the first entry of Severities means no severity.
severity.SelectionChanged+=(_,_)=>{complaint.Severity=severity.SelectedIndex<=0?"":VisitText.Severities[severity.SelectedIndex];SyncComplaint();};
var onset=Select(VisitText.Onsets.Select(option=>option.Item1),complaint.Name+" onset");
// Onsets are pairs: Item1 is the shown label and Item2 the stored value, so the match is made on
// Item2.
onset.SelectedIndex=Math.Max(0,Array.FindIndex<(string,string)>(VisitText.Onsets,option=>option.Item2==complaint.Onset));
// Unlike severity and pattern, index 0 here stores Onsets[0].Item2 rather than an empty string.
onset.SelectionChanged+=(_,_)=>{complaint.Onset=VisitText.Onsets[Math.Max(0,onset.SelectedIndex)].Item2;SyncComplaint();};
var pattern=Select(VisitText.Patterns,complaint.Name+" pattern");
pattern.SelectedIndex=Math.Max(0,Array.IndexOf<string>(VisitText.Patterns,complaint.Pattern));
pattern.SelectionChanged+=(_,_)=>{complaint.Pattern=pattern.SelectedIndex<=0?"":VisitText.Patterns[pattern.SelectedIndex];SyncComplaint();};
FrameworkElement[] cells=[VisitUi.Field("Duration",duration.View,"detail"),VisitUi.Field("Severity",severity,"detail"),VisitUi.Field("Onset",onset,"detail"),VisitUi.Field("Pattern",pattern,"detail")];
// Uses one row of four cells when Scroller is at least 1000 wide, otherwise a 2 by 2 grid. The
// width is read only when the card is built.
stack.Children.Add(Columns(Scroller.ActualWidth>=1000?4:2,12,cells));
}
return new Border{Background=Ui.Brush("#F8FAFC"),BorderBrush=Ui.Brush("#E2E8F0"),BorderThickness=new(Ui.Hair),CornerRadius=new(4),Padding=new(16),Child=stack};
},null,true);
}
/// <summary>
/// Lays cells out row by row. The row count is a ceiling division: 5 cells in 3 columns gives
/// (5+2)/3 = 2 rows, and cell 4 lands in row 1, column 1. columns must be above zero or the
/// division fails.
/// </summary>
static Grid Columns(int columns,double spacing,params FrameworkElement[] cells)
{
var grid=new Grid{ColumnSpacing=spacing,RowSpacing=spacing};
for(var column=0;column<columns;column++)grid.ColumnDefinitions.Add(new ColumnDefinition());
for(var row=0;row<(cells.Length+columns-1)/columns;row++)grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
for(var index=0;index<cells.Length;index++){var cell=cells[index];Grid.SetColumn(cell,index%columns);Grid.SetRow(cell,index/columns);grid.Children.Add(cell);}
return grid;
}
/// <summary>
/// Builds a collapsible section whose header button toggles the body. It also adds a hidden
/// "Recorded" pill to recordedPills.
/// </summary>
Border ExamGroup(string title,bool open,params UIElement[] content)
{
var recorded=new Border{Background=Ui.Brush("#ECFDF5"),BorderBrush=Ui.Brush("#A7F3D0"),BorderThickness=new(Ui.Hair),CornerRadius=new(10),Padding=new(8,1,8,2),VerticalAlignment=VerticalAlignment.Center,Visibility=Visibility.Collapsed,Child=new TextBlock{Text="Recorded",FontSize=11,FontWeight=FontWeights.SemiBold,Foreground=Ui.Brush("#047857")}};
recordedPills.Add(recorded);
var titleRow=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8};
titleRow.Children.Add(new TextBlock{Text=title,FontSize=14,FontWeight=FontWeights.SemiBold,Foreground=Ui.Brush("#1E293B"),VerticalAlignment=VerticalAlignment.Center});
titleRow.Children.Add(recorded);
var chevron=new LucideIcon{Glyph=open?"\uE70E":"\uE70D",FontSize=12,Foreground=Ui.Brush("#94A3B8"),HorizontalAlignment=HorizontalAlignment.Right};
var heading=new Grid();
heading.Children.Add(titleRow);
heading.Children.Add(chevron);
var body=new StackPanel{Spacing=16};
foreach(var child in content)body.Children.Add(child);
// The body starts collapsed unless open is true.
var section=new Border{BorderBrush=Ui.Brush("#F1F5F9"),BorderThickness=new(0,Ui.Hair,0,0),Padding=new(16),Child=body,Visibility=open?Visibility.Visible:Visibility.Collapsed};
var group=new Border{Background=Ui.Brush("#F8FAFC"),CornerRadius=new(6)};
var header=new Button{Content=heading,HorizontalAlignment=HorizontalAlignment.Stretch,HorizontalContentAlignment=HorizontalAlignment.Stretch,Background=Ui.Brush("#00FFFFFF"),BorderBrush=Ui.Brush("#00FFFFFF"),Padding=new(16,11,16,12)};
AutomationProperties.SetName(header,title);
header.Click+=(_,_)=>
{
var show=section.Visibility==Visibility.Collapsed;
section.Visibility=show?Visibility.Visible:Visibility.Collapsed;
chevron.Glyph=show?"\uE70E":"\uE70D";
// Animations run only when the section expands, not when it collapses.
if(show){Motion.Rise(section);Motion.Reveal(group,false);}
};
var stack=new StackPanel();
stack.Children.Add(header);
stack.Children.Add(section);
group.Child=stack;
return group;
}
static void Label(DependencyObject control,string name)=>AutomationProperties.SetName(control,name);
/// <summary>
/// Every edit calls ShowExamination, so note text feeds the same refresh as the other exam
/// controls.
/// </summary>
TextBox Notes(string name,double minHeight=68)
{
var note=new TextBox{PlaceholderText="Add any additional findings",AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=minHeight,MaxLength=1000,FontSize=14,Padding=new(16,11,16,12)};
Label(note,name);
note.TextChanged+=(_,_)=>ShowExamination();
return note;
}
/// <summary>
/// Appends groups to ExamGroups and combos to signs on every call, so a second call would duplicate
/// the form.
/// </summary>
void BuildExamination()
{
var height=MeasureField("cm","170",6);var weight=MeasureField("kg","70",6);
heightBox=height.Box;weightBox=weight.Box;
// Only weight edits schedule a dose check. Height edits do not.
weightBox.TextChanged+=(_,_)=>ScheduleDoseCheck();
Label(heightBox,"Height");Label(weightBox,"Weight");
bmiText=new TextBlock{Text="Auto from height & weight",FontSize=14,Foreground=Ui.Brush("#94A3B8"),VerticalAlignment=VerticalAlignment.Center,TextTrimming=TextTrimming.CharacterEllipsis};
var bmi=new Grid();
bmi.ColumnDefinitions.Add(new ColumnDefinition());
bmi.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
bmi.Children.Add(new Border{Background=Ui.Brush("#F3F8FD"),BorderBrush=Ui.Brush("#C9DDF1"),BorderThickness=new(Ui.Hair,Ui.Hair,0,Ui.Hair),CornerRadius=new(4,0,0,4),Padding=new(12,8,10,9),Child=bmiText});
var suffix=new Border{Background=Ui.Brush("#EAF2FB"),BorderBrush=Ui.Brush("#C9DDF1"),BorderThickness=new(Ui.Hair),CornerRadius=new(0,4,4,0),Padding=new(12,0,12,0),Child=new TextBlock{Text="kg/m²",FontSize=12,FontWeight=FontWeights.Medium,Foreground=Ui.Brush("#185791"),VerticalAlignment=VerticalAlignment.Center}};
Grid.SetColumn(suffix,1);
bmi.Children.Add(suffix);
var signCells=new List<FrameworkElement>();
// The signs list follows the order of SignNames, and Sign(index) and Examination depend on that
// order. Examination reads indices 0 to 4.
foreach(var sign in SignNames){
var combo=Select(["Not recorded","Absent","Present"],sign);
combo.SelectionChanged+=(_,_)=>{TintSign(combo);ShowExamination();};
signs.Add(combo);signCells.Add(VisitUi.Field(sign,combo,"exam"));
}
generalNotes=Notes("General notes");
// The sign combos sit five to a row beneath the height, weight and BMI row.
ExamGroups.Children.Add(ExamGroup("General",true,
Columns(3,12,VisitUi.Field("Height",height.View,"exam"),VisitUi.Field("Weight",weight.View,"exam"),VisitUi.Field("BMI",bmi,"exam")),
Columns(5,12,signCells.ToArray()),
VisitUi.Field("General notes",generalNotes,"exam","(optional)")));

string[] positive=["#059669","#FFFFFF"],notePositive=["#D97706","#FFFFFF"];
// The last argument selects the button style: heart uses "solid", while rhythm and blood pressure
// use "pair" with three colours per option.
heart=new("Heart",[new("Normal","Normal",positive[0],positive[1]),new("Abnormal","Abnormal",notePositive[0],notePositive[1])],ShowExamination,"solid");
rhythm=new("Pulse rhythm",[new("Regular","Regular","#ECFDF5","#065F46","#059669"),new("Irregular","Irregular","#FFFBEB","#78350F","#F59E0B")],ShowExamination,"pair");
bloodPressure=new("Blood pressure status",[new("Normal","Normal","#ECFDF5","#065F46","#059669"),new("Abnormal","Abnormal","#FFFBEB","#78350F","#F59E0B")],ShowExamination,"pair");
var pulse=MeasureField("bpm","72",5);var pressure=MeasureField("mmHg","120/80",20);pulseBox=pulse.Box;bpBox=pressure.Box;
Label(pulseBox,"Pulse");Label(bpBox,"Blood pressure (BP)");
var pulseColumn=new StackPanel{Spacing=12};pulseColumn.Children.Add(VisitUi.Field("Pulse",pulse.View,"exam"));pulseColumn.Children.Add(rhythm.View);
var bpColumn=new StackPanel{Spacing=12};bpColumn.Children.Add(VisitUi.Field("Blood pressure (BP)",pressure.View,"exam"));bpColumn.Children.Add(bloodPressure.View);
cvsNotes=Notes("CVS notes");
ExamGroups.Children.Add(ExamGroup("CVS",false,heart.View,Columns(2,12,pulseColumn,bpColumn),
VisitUi.Field("CVS notes",cvsNotes,"exam","(optional)")));
lungs=new("Lungs",["Clear","Rhonchi","Crepitations"],ShowExamination,"Clear");
respNotes=Notes("Respiratory notes");
ExamGroups.Children.Add(ExamGroup("Respiratory",false,lungs.View,VisitUi.Field("Respiratory notes",respNotes,"exam","(optional)")));
abdomen=new("Findings",["Soft","Tender","Distended","Guarding"],ShowExamination);
abdomenNotes=Notes("Abdominal notes");
ExamGroups.Children.Add(ExamGroup("Abdomen",false,abdomen.View,VisitUi.Field("Abdominal notes",abdomenNotes,"exam","(optional)")));
otherBox=Notes("Other examination findings",92);
ExamGroups.Children.Add(ExamGroup("Other",false,VisitUi.Field("Other examination findings",otherBox,"exam","(optional)")));
}
/// <summary>
/// Only index 2 ("Present") is highlighted. Any other choice clears the local values so the
/// control's default brushes apply again.
/// </summary>
static void TintSign(ComboBox sign)
{
if(sign.SelectedIndex==2){
sign.Background=Ui.Brush("#FFFBEB");sign.BorderBrush=Ui.Brush("#FCD34D");sign.Foreground=Ui.Brush("#78350F");
}else{
sign.ClearValue(Control.BackgroundProperty);
sign.ClearValue(Control.BorderBrushProperty);
sign.ClearValue(Control.ForegroundProperty);
}
}
/// <summary>
/// Index 0 ("Not recorded") and -1 both map to an empty string.
/// </summary>
string Sign(int index)=>signs[index].SelectedIndex switch{1=>"Absent",2=>"Present",_=>""};
/// <summary>
/// The arguments are positional, so their order must match the Exam constructor's parameter order.
/// </summary>
Exam Examination()=>new(heightBox.Text,weightBox.Text,Sign(0),Sign(1),Sign(2),Sign(3),Sign(4),generalNotes.Text,
heart.Value,pulseBox.Text,rhythm.Value,bpBox.Text,bloodPressure.Value,cvsNotes.Text,lungs.Selected,
respNotes.Text,abdomen.Selected,abdomenNotes.Text,otherBox.Text);
}
