/*
 * Supports a dialog that brings values from a table into bundle documents, and a model for one
 * item in the bundle preview. ValuesDialog guesses a match column and match mode, then builds a
 * ValueMapping for every other column. It recounts matches against the owner's document keys
 * whenever the column, mode, blank policy or any mapping changes. PreviewItem holds a caption, a
 * rendered bitmap and the rectangles of numbered areas, and draws a highlight around one area
 * scaled to the display width.
 */
using Avalonia.Media.Imaging;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Shell;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Bundle;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Input;
using Avalonia;
namespace Quabelio.Desktop.Bundle;public sealed record ValueTarget(string Key,string Label){public override string ToString()=>Label;}
public sealed class ValueMapping:Observable{
 private ValueTarget? _target;
 public ValueMapping(int column,string heading,string sample,IReadOnlyList<ValueTarget> targets,ValueTarget? target,Action changed){Column=column;Heading=heading;Sample=sample;Targets=targets;_target=target;Changed=changed;}
 private Action Changed{get;}
 public int Column{get;}
 public string Heading{get;}
 public string Sample{get;}
 public IReadOnlyList<ValueTarget> Targets{get;}
 /// <summary>
 /// A target keyed "skip" is stored as null, so the column counts as unused. Changed is the
 /// dialog's Recount, so CanApply follows each pick.
 /// </summary>
 public ValueTarget? Target{get=>_target;set{if(Set(ref _target,value?.Key=="skip"?null:value)){Raise(nameof(Chosen));Raise(nameof(IsUsed));Changed();}}}
 /// <summary>
 /// When unused, this falls back to the first target, which BuildMappings always makes the "skip"
 /// entry.
 /// </summary>
 public ValueTarget Chosen{get=>_target??Targets[0];set=>Target=value;}
 public bool IsUsed=>_target is not null;
}
public sealed class ValuesDialog:DialogModel{
 private readonly BundleViewModel _owner;private int _matchColumn;private MatchBy _matchBy;private bool _onlyBlanks;
 public ObservableCollection<ValueMapping> Mappings{get;}=new();
 public ValueMatch Match{get;private set;}=new(new Dictionary<int,int>(),Array.Empty<string>(),Array.Empty<int>());
 public string MatchLine{get;private set;}=string.Empty;
 public IReadOnlyList<string> Unmatched{get;private set;}=Array.Empty<string>();
 /// <summary>
 /// Each match column's key is its index in invariant form, which the MatchColumn setter parses
 /// back.
 /// </summary>
 public ValuesDialog(BundleViewModel owner,string file,ValueTable table){_owner=owner;File=file;Table=table;var guess=BundleValues.Guess(table);_matchColumn=guess.Column;_matchBy=guess.By;var columns=new List<ValueTarget>();columns.AddRange(table.Headings.Select((h,i)=>new ValueTarget(i.ToString(CultureInfo.InvariantCulture),h)));MatchColumns=columns;
  // Recount selects these by comparing the list position with (int)MatchBy, so their order must
  // follow the MatchBy enum values.
  MatchOptions=[new Choice("File name",()=>MatchBy=MatchBy.FileName),new Choice("Document ID",()=>MatchBy=MatchBy.DocumentId),new Choice("Tab",()=>MatchBy=MatchBy.Tab),new Choice("Description",()=>MatchBy=MatchBy.Description)];
  BlankOptions=[new Choice("Replace what’s there",()=>OnlyBlanks=false),new Choice("Only fill blanks",()=>OnlyBlanks=true)];BuildMappings();Recount();}
 public string File{get;}public ValueTable Table{get;}
 public string TableLine=>Words.Plural(Table.Rows.Count,"row")+" · "+Words.Plural(Table.Headings.Count,"column");
 public IReadOnlyList<ValueTarget> MatchColumns{get;}
 /// <summary>
 /// Mappings are rebuilt on a change because the match column is left out of them.
 /// </summary>
 public ValueTarget MatchColumn{get=>MatchColumns[_matchColumn];set{var next=int.Parse(value.Key,CultureInfo.InvariantCulture);if(next!=_matchColumn){_matchColumn=next;Raise(nameof(MatchColumn));BuildMappings();Recount();}}}
 public IReadOnlyList<Choice> MatchOptions{get;}
 public IReadOnlyList<Choice> BlankOptions{get;}
 /// <summary>
 /// Recounts even when the value is unchanged, so a choice clicked again still refreshes its
 /// selection.
 /// </summary>
 public MatchBy MatchBy{get=>_matchBy;set{_matchBy=value;Recount();}}
 public bool OnlyBlanks{get=>_onlyBlanks;set{_onlyBlanks=value;Recount();}}
 public bool HasUnmatched=>Unmatched.Count>0;
 public bool CanApply=>Match.Matched>0&&Mappings.Any(m=>m.IsUsed);
 /// <summary>
 /// Closes with true only while at least one document matched and one column is mapped.
 /// </summary>
 public ICommand Apply=>new Act(()=>{if(CanApply)Close(true);});
 private void BuildMappings(){
  var targets=new List<ValueTarget>{new("skip","Don’t bring it in"),new("title","Description"),new("date","Date"),new("id","Document ID")};targets.AddRange(_owner.CustomColumns.Select(a=>new ValueTarget(a.Key,"Column: "+a.Heading)));Mappings.Clear();
  // Each column gets its own copy of the targets with its "New column" entry last. Known headings
  // map to fixed fields, so "Bates" maps to Document ID. Headings about files, pages or tabs start
  // unused. Any other heading picks a custom column of the same label, ignoring case, or else
  // falls to list[^1]. For example, "Notes" becomes "Column: Notes" if that column exists, or "New
  // column: Notes" if not.
  for(var column=0;column<Table.Headings.Count;column++){if(column==_matchColumn)continue;var heading=Table.Headings[column];var list=new List<ValueTarget>(targets){new("new","New column: "+heading)};ValueTarget? guess=heading.Trim().ToLowerInvariant()switch{"description" or "document" or "title" or "document description" or "name"=>list.First(t=>t.Key=="title"),"dated" or "date" or "document date"=>list.First(t=>t.Key=="date"),"document id" or "document no" or "bates" or "doc id" or "doc no" or "id" or "bates number"=>list.First(t=>t.Key=="id"),"filename" or "pages" or "file" or "path" or "page" or "file name" or "section" or "tab"=>null,_=>list.FirstOrDefault(t=>t.Label.Equals("Column: "+heading,StringComparison.OrdinalIgnoreCase))??list[^1]};
   // The sample is the first non-empty cell in the column, or empty if every cell is blank.
   var sample=Enumerable.Range(0,Table.Rows.Count).Select(row=>Table.Cell(row,column)).FirstOrDefault(value=>value.Length>0)??string.Empty;Mappings.Add(new ValueMapping(column,heading,sample,list,guess,Recount));}
 }
 private void Recount(){
  Match=BundleValues.Match(Table,_matchColumn,_matchBy,_owner.Keys());
  for(var i=0;i<MatchOptions.Count;i++)MatchOptions[i].IsSelected=(int)_matchBy==i;
  BlankOptions[0].IsSelected=!_onlyBlanks;
  BlankOptions[1].IsSelected=_onlyBlanks;
  var documents=_owner.Keys().Count;
  MatchLine=$"{Match.Matched} of {Words.Plural(documents,"document")} matched";
  var lines=new List<string>();
  // Only six unmatched rows are listed. With nine, lines holds six rows plus "… and 3 more".
  lines.AddRange(Match.UnmatchedRows.Take(6));
  lines.AddRange(Match.UnmatchedRows.Count>6?[$"… and {Match.UnmatchedRows.Count-6} more"]:[]);
  Unmatched=lines;
  // MatchColumn is raised here too, so a changed column shows again after the mappings are
  // rebuilt.
  foreach(var name in new[]{nameof(Match),nameof(MatchLine),nameof(Unmatched),nameof(HasUnmatched),nameof(CanApply),nameof(MatchColumn)})Raise(name);
 }
}
public sealed record PreviewRequest(IReadOnlyList<PreviewDocument> Documents,BundleOptions Options,int? SelectedOrder);
public sealed class PreviewItem:Observable{
 public const string NotNumbered="Not numbered";private string _caption=string.Empty;private string _label=string.Empty;private Bitmap? _image;private bool _isCurrent;private double _itemWidth=400;private double _reservedHeight=560;private int? _highlighted;
 public required string Kind{get;init;}
 /// <summary>
 /// Stays NaN until a height is assigned.
 /// </summary>
 public double BlockHeight{get;set;}=double.NaN;
 public int? PdfIndex{get;set;}public int? Order{get;init;}
 public bool IsPage=>Kind=="page";public bool IsBlock=>Kind=="block";public bool IsHeading=>Kind=="heading";
 public string Caption{get=>_caption;set{if(Set(ref _caption,value)){Raise(nameof(Tab));Raise(nameof(Name));}}}
 /// <summary>
 /// A caption such as "Tab 3: Letter" gives "Tab 3", with the colon at index 5. Captions without
 /// the "Tab " prefix, or with no colon after it, give an empty tab.
 /// </summary>
 public string Tab{get{var separator=_caption.IndexOf(':',StringComparison.Ordinal);return separator>0&&_caption.StartsWith("Tab ",StringComparison.Ordinal)?_caption[..separator]:string.Empty;}}
 /// <summary>
 /// Skips the tab and its colon, so "Tab 3: Letter" gives "Letter". Otherwise the whole caption is
 /// returned.
 /// </summary>
 public string Name=>Tab.Length>0?_caption[(Tab.Length+1)..].Trim():_caption;
 public string Label{get=>_label;set{Set(ref _label,value);}}
 public bool IsNumbered=>Label.Length>0&&Label!=NotNumbered;
 public double ItemWidth{get=>_itemWidth;set=>Set(ref _itemWidth,value);}
 public double ReservedHeight{get=>_reservedHeight;set=>Set(ref _reservedHeight,value);}
 public IReadOnlyList<PreviewArea> Areas{get;set;}=Array.Empty<PreviewArea>();
 public bool IsThumbnail{get;set;}
 /// <summary>
 /// The old bitmap is disposed once it has been replaced, so a caller must not keep using a bitmap
 /// it has swapped out.
 /// </summary>
 public Bitmap? Image{get=>_image;set{var old=_image;if(Set(ref _image,value)){Raise(nameof(HasImage));Raise(nameof(IsDrawing));old?.Dispose();}}}
 public bool HasImage=>_image is not null;
 public double DisplayWidth{get;private set;}public double DisplayHeight{get;private set;}
 /// <summary>
 /// The display size is set before the image, and the remembered order is applied again, because
 /// Point draws nothing while DisplayWidth is zero.
 /// </summary>
 public void Show(Bitmap image,double width,double height){DisplayWidth=width;DisplayHeight=height;Raise(nameof(DisplayWidth));Raise(nameof(DisplayHeight));Image=image;Point(_highlighted);}
 public bool HasHighlight{get;private set;}public double HighlightLeft{get;private set;}public double HighlightTop{get;private set;}public double HighlightWidth{get;private set;}public double HighlightHeight{get;private set;}
 /// <summary>
 /// The order is kept even when no highlight can be drawn yet, so Show can restore it later.
 /// </summary>
 public void Point(int? order){_highlighted=order;var area=order is null?null:Areas.FirstOrDefault(a=>a.Order==order);var next=area is not null&&DisplayWidth>0;
  // Area coordinates are in page units and are scaled to the display. With PageWidth 600 and
  // DisplayWidth 400, a Left of 60 becomes 40 − 3 = 37. The box grows by 3 on each side and by 1
  // above and below.
  if(next){var scale=DisplayWidth/area!.PageWidth;HighlightLeft=area.Left*scale-3;HighlightTop=area.Top*scale-1;HighlightWidth=area.Width*scale+6;HighlightHeight=area.Height*scale+2;}
  HasHighlight=next;foreach(var name in new[]{nameof(HasHighlight),nameof(HighlightLeft),nameof(HighlightTop),nameof(HighlightWidth),nameof(HighlightHeight)})Raise(name);}
 /// <summary>
 /// IsDrawing is true for a page whose bitmap has not arrived yet.
 /// </summary>
 public bool Holds(int? order)=>order is not null&&Areas.Any(a=>a.Order==order);public bool IsDrawing=>IsPage&&_image is null;
 public bool IsCurrent{get=>_isCurrent;set=>Set(ref _isCurrent,value);}
 public ICommand? Open{get;init;}
 public bool CanOpen=>Open is not null;
}
