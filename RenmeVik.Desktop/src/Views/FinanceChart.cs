/*
 * Draws a twelve-month finance chart from FinanceMonth items in OnRender. It shows either receipts
 * and payments bars or, in ResultMode, a current-year result line against a dashed previous-year
 * line. ItemsSource and PreviousItems are re-read, filtered to FinanceMonth and sorted by Month on
 * every use, and the chart redraws when an observable source changes. Mouse and keyboard input
 * turn a position or key into a month number and write the matching current-year item into
 * SelectedMonth. SelectedMonth becomes null where that month has no data. The plot margins in
 * OnRender (76 left, 12 right) are repeated as constants in MonthAt, so both must change together.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RenmeVik.Application.Business;
namespace RenmeVik.Desktop.Views;
public sealed class FinanceChart : Control
{
 /// <summary>
 /// Both item properties share SourceChanged. AffectsRender redraws when the collection is
 /// replaced, and the collection handler covers changes inside an observable collection.
 /// </summary>
 public static readonly DependencyProperty ItemsSourceProperty=DependencyProperty.Register(nameof(ItemsSource),typeof(IEnumerable),typeof(FinanceChart),new FrameworkPropertyMetadata(null,FrameworkPropertyMetadataOptions.AffectsRender,SourceChanged));
 public static readonly DependencyProperty PreviousItemsProperty=DependencyProperty.Register(nameof(PreviousItems),typeof(IEnumerable),typeof(FinanceChart),new FrameworkPropertyMetadata(null,FrameworkPropertyMetadataOptions.AffectsRender,SourceChanged));
 public static readonly DependencyProperty ResultModeProperty=DependencyProperty.Register(nameof(ResultMode),typeof(bool),typeof(FinanceChart),new FrameworkPropertyMetadata(false,FrameworkPropertyMetadataOptions.AffectsRender));
 /// <summary>
 /// Binds two-way by default, so a click or key that sets SelectedMonth reaches the bound source
 /// property.
 /// </summary>
 public static readonly DependencyProperty SelectedMonthProperty=DependencyProperty.Register(nameof(SelectedMonth),typeof(FinanceMonth),typeof(FinanceChart),new FrameworkPropertyMetadata(null,FrameworkPropertyMetadataOptions.AffectsRender|FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
 public static readonly DependencyProperty PrimaryBrushProperty=DependencyProperty.Register(nameof(PrimaryBrush),typeof(Brush),typeof(FinanceChart),new FrameworkPropertyMetadata(Brushes.Teal,FrameworkPropertyMetadataOptions.AffectsRender));
 public static readonly DependencyProperty ComparisonBrushProperty=DependencyProperty.Register(nameof(ComparisonBrush),typeof(Brush),typeof(FinanceChart),new FrameworkPropertyMetadata(Brushes.SlateGray,FrameworkPropertyMetadataOptions.AffectsRender));
 public static readonly DependencyProperty AxisBrushProperty=DependencyProperty.Register(nameof(AxisBrush),typeof(Brush),typeof(FinanceChart),new FrameworkPropertyMetadata(Brushes.Gray,FrameworkPropertyMetadataOptions.AffectsRender));
 public IEnumerable? ItemsSource{get=>(IEnumerable?)GetValue(ItemsSourceProperty);set=>SetValue(ItemsSourceProperty,value);}
 public IEnumerable? PreviousItems{get=>(IEnumerable?)GetValue(PreviousItemsProperty);set=>SetValue(PreviousItemsProperty,value);}
 public bool ResultMode{get=>(bool)GetValue(ResultModeProperty);set=>SetValue(ResultModeProperty,value);}
 public FinanceMonth? SelectedMonth{get=>(FinanceMonth?)GetValue(SelectedMonthProperty);set=>SetValue(SelectedMonthProperty,value);}
 public Brush? PrimaryBrush{get=>(Brush?)GetValue(PrimaryBrushProperty);set=>SetValue(PrimaryBrushProperty,value);}
 public Brush? ComparisonBrush{get=>(Brush?)GetValue(ComparisonBrushProperty);set=>SetValue(ComparisonBrushProperty,value);}
 public Brush? AxisBrush{get=>(Brush?)GetValue(AxisBrushProperty);set=>SetValue(AxisBrushProperty,value);}
 public FinanceChart(){Focusable=true;Height=220;MinWidth=240;ToolTip="Monat anklicken oder mit Links/Rechts wählen. Die genauen Werte stehen in der Monatstabelle.";}
 /// <summary>
 /// Unhooks the old collection before hooking the new one, so the chart stops redrawing for a list
 /// it no longer shows. Sources that are not observable redraw only when the property itself is
 /// set.
 /// </summary>
 static void SourceChanged(DependencyObject o,DependencyPropertyChangedEventArgs e){var c=(FinanceChart)o;if(e.OldValue is INotifyCollectionChanged old)old.CollectionChanged-=c.Changed;if(e.NewValue is INotifyCollectionChanged n)n.CollectionChanged+=c.Changed;}
 void Changed(object? sender,NotifyCollectionChangedEventArgs e)=>InvalidateVisual();
 /// <summary>
 /// Items of other types are skipped, and a null source gives an empty array. Sorting by Month lets
 /// the result line run left to right.
 /// </summary>
 FinanceMonth[] Current=>ItemsSource?.OfType<FinanceMonth>().OrderBy(x=>x.Month).ToArray()??[];FinanceMonth[] Previous=>PreviousItems?.OfType<FinanceMonth>().OrderBy(x=>x.Month).ToArray()??[];
 protected override AutomationPeer OnCreateAutomationPeer()=>new FrameworkElementAutomationPeer(this);
 /// <summary>
 /// Below 150 by 100 pixels nothing is drawn, not even the background. The bottom 46 pixels hold
 /// the month labels and the left 76 hold the scale text.
 /// </summary>
 protected override void OnRender(DrawingContext dc){base.OnRender(dc);var w=ActualWidth;var h=ActualHeight;if(w<150||h<100)return;var left=76d;var right=w-12;var top=16d;var bottom=h-46;var plotHeight=bottom-top;var cur=Current;var prev=Previous;
  // The range always includes zero, and in bar mode previous-year values do not affect the scale.
  // Example: values 300 and -100 give max 300, min -100 and range 400. All-zero or empty data
  // gives max 1, so range is never zero.
  var values=ResultMode?cur.Select(m=>m.Result).Concat(prev.Select(m=>m.Result)).ToArray():cur.SelectMany(m=>new[]{m.Receipts,m.Payments}).ToArray();var max=Math.Max(0,values.DefaultIfEmpty(0).Max());var min=Math.Min(0,values.DefaultIfEmpty(0).Min());if(max==min)max=min+1;var range=max-min;
  // Y maps min to bottom and max to top. With range 400 and plotHeight 200, the value 100 (from
  // min -100) lies 100 pixels above bottom.
  double Y(decimal value)=>bottom-(double)((value-min)/range)*plotHeight;dc.DrawRectangle(Background??Brushes.Transparent,null,new Rect(0,0,w,h));
  // Gridlines mark max, midpoint and min, and Distinct drops repeated values. The thicker line
  // marks zero.
  foreach(var value in new[]{max,(max+min)/2,min}.Distinct()){var y=Y(value);dc.DrawLine(new(AxisBrush,.4),new(left,y),new(right,y));Text(Scale(value),2,y-7);}Text("EUR",2,0);dc.DrawLine(new(AxisBrush,1),new(left,Y(0)),new(right,Y(0)));
  // The plot width is split into twelve equal slots, and the selected month is outlined over its
  // full slot height.
  var slot=(right-left)/12;var selected=SelectedMonth;if(selected!=null)dc.DrawRectangle(null,new(PrimaryBrush,1.5),new Rect(left+(selected.Month-1)*slot,top,slot,plotHeight));
  for(var i=1;i<=12;i++)Text(CultureInfo.GetCultureInfo("de-DE").DateTimeFormat.GetAbbreviatedMonthName(i).TrimEnd('.'),left+(i-.5)*slot-9,bottom+8,null,10);
  // Each month gets two bars, each 30 percent of the slot wide, at offsets of 14 and 54 percent.
  // Every bar is at least half a pixel tall, so a zero value still leaves a mark.
  if(!ResultMode)foreach(var m in cur){var x=left+(m.Month-1)*slot;var bw=Math.Max(1,slot*.30);dc.DrawRectangle(PrimaryBrush,null,new Rect(x+slot*.14,Y(m.Receipts),bw,Math.Max(.5,Y(0)-Y(m.Receipts))));dc.DrawRectangle(ComparisonBrush,null,new Rect(x+slot*.54,Y(m.Payments),bw,Math.Max(.5,Y(0)-Y(m.Payments))));}
  else{Line(prev,ComparisonBrush,true);Line(cur,PrimaryBrush,false);}
  // The hint also appears when there are no items at all, since the value list then holds nothing
  // but defaults.
  if(values.All(v=>v==0))Text("Keine Werte im gewählten Jahr",left+8,top+12);
  // Draws a frame around the whole control while it or a child has keyboard focus.
  if(IsKeyboardFocusWithin)dc.DrawRectangle(null,new(Foreground,1),new Rect(1,1,w-2,h-2));
  // Formats with German number style. Example: 1250000 becomes "1,3 Mio." and 2500 becomes "2,5
  // Tsd.".
  string Scale(decimal value)=>Math.Abs(value)>=1000000?(value/1000000).ToString("0.#",CultureInfo.GetCultureInfo("de-DE"))+" Mio.":Math.Abs(value)>=1000?(value/1000).ToString("0.#",CultureInfo.GetCultureInfo("de-DE"))+" Tsd.":value.ToString("0.##",CultureInfo.GetCultureInfo("de-DE"));
  void Text(string text,double x,double y,Brush? brush=null,double size=11)=>dc.DrawText(new FormattedText(text,CultureInfo.GetCultureInfo("de-DE"),FlowDirection.LeftToRight,new Typeface(FontFamily,FontStyles.Normal,FontWeights.Normal,FontStretches.Normal),size,brush??Foreground,VisualTreeHelper.GetDpi(this).PixelsPerDip),new Point(x,y));
  // Points sit at slot centres and each is joined only to the previous item, so a month missing
  // from the data is bridged by a straight line.
  void Line(FinanceMonth[] months,Brush? brush,bool dashed){var pen=new Pen(brush,2);if(dashed)pen.DashStyle=DashStyles.Dash;Point? previous=null;
   foreach(var m in months){var p=new Point(left+(m.Month-.5)*slot,Y(m.Result));if(previous!=null)dc.DrawLine(pen,previous.Value,p);dc.DrawEllipse(brush,null,p,2.5,2.5);previous=p;}}
 }
 /// <summary>
 /// Reverses the slot layout using the same margins. At width 1000 the slot is 76 pixels, so x 300
 /// gives 224/76 = 2.9, truncated to 2, plus 1, which is month 3. Clamping makes clicks in the
 /// margins pick January or December.
 /// </summary>
 int MonthAt(double x)=>Math.Clamp((int)((x-76)/Math.Max(1,ActualWidth-88)*12)+1,1,12);
 /// <summary>
 /// Replaces the constructor hint after the first move. A missing previous-year month shows as 0.
 /// </summary>
 protected override void OnMouseMove(MouseEventArgs e){base.OnMouseMove(e);var month=MonthAt(e.GetPosition(this).X);var m=Current.FirstOrDefault(m=>m.Month==month);var previous=Previous.FirstOrDefault(m=>m.Month==month);ToolTip=m==null?"Keine Monatswerte":ResultMode?$"Monat {month}: Ergebnis {m.Result:N2} EUR · Vorjahr {previous?.Result??0:N2} EUR":$"Monat {month}: Einzahlungen {m.Receipts:N2} EUR · Auszahlungen {m.Payments:N2} EUR";}
 /// <summary>
 /// Taking focus lets the arrow keys work after a click. SetCurrentValue keeps any binding in
 /// place, and a click on a month without data sets SelectedMonth to null.
 /// </summary>
 protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e){base.OnMouseLeftButtonDown(e);Focus();SetCurrentValue(SelectedMonthProperty,Current.FirstOrDefault(m=>m.Month==MonthAt(e.GetPosition(this).X)));e.Handled=true;}
 /// <summary>
 /// Without a selection, Left and Right both land on month 1 through the defaults 2 and 0. Steps go
 /// from the selected month, not from months that have data, so stepping onto an empty month clears
 /// the selection and the next press starts again from month 1.
 /// </summary>
 protected override void OnKeyDown(KeyEventArgs e){base.OnKeyDown(e);if(e.Key is not (Key.Left or Key.Right or Key.Home or Key.End))return;var month=e.Key==Key.Home?1:e.Key==Key.End?12:e.Key==Key.Left?Math.Max(1,(SelectedMonth?.Month??2)-1):Math.Min(12,(SelectedMonth?.Month??0)+1);SetCurrentValue(SelectedMonthProperty,Current.FirstOrDefault(m=>m.Month==month));e.Handled=true;}
}
