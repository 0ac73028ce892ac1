/*
 * Shows one row at a time from the get delegate in a full-window viewer, keeping idx wrapped
 * inside count. LoadAt resets the previous view and shows a cached thumbnail at once. It then picks
 * a path for documents, folders or non-previewable types, videos, or pictures. Background work
 * reports back through BeginInvoke and is dropped when token has moved on. Status rebuilds the
 * bottom bar from cur, extra and the canvas zoom, and ProcessCmdKey turns keys into navigation,
 * zoom and the OpenReq event.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Garrario {
 // 확대 보기.

 sealed class ViewerForm : Form {
 readonly Func<int,RowData> get;
 readonly int count;
 int idx;
 readonly ImageCanvas canvas=new ImageCanvas();
 WmpHost wmp;
 readonly Panel bar=new Panel();
 readonly Label lt=new Label(), rt=new Label();
 /// <summary>
 /// LoadAt increments this on every load; each background job captures the value and ignores its
 /// result if the token has changed, so a slow earlier load never overwrites the current row.
 /// </summary>
 int token;
 RowData cur;
 /// <summary>
 /// True only after a full-quality picture replaced the thumbnail; Status shows the zoom percentage
 /// only then.
 /// </summary>
 bool fullBitmap;
 static readonly Color Dark=Color.FromArgb(17,18,22);
 public int Index{get{return idx;}}

 public ViewerForm(Func<int,RowData> get, int count, int start) {
 this.get=get; this.count=count; this.idx=start;
 Text="찾아줌 — 크게 보기"; Icon=App.I.AppIcon();
 BackColor=Dark; KeyPreview=true;
 AutoScaleMode=AutoScaleMode.None;
 // 위치 계산 때문에 한 번 그린 뒤의 크기에 기대지 않고 화면에서 직접 잡는다.
 Rectangle wa=Screen.FromPoint(Cursor.Position).WorkingArea;
 // On a 1920x1040 working area at the origin this gives X 192, Y 86, 1536 wide and 866 high.
 Bounds=new Rectangle(wa.X+wa.Width/10, wa.Y+wa.Height/12, wa.Width*8/10, wa.Height*10/12);
 StartPosition=FormStartPosition.Manual;
 ShowInTaskbar=true;
 canvas.Dock=DockStyle.Fill; canvas.BackColor=Dark; canvas.dark=true;
 canvas.Changed+=()=>Status();

 bar.Dock=DockStyle.Bottom; bar.Height=T.D(40); bar.BackColor=Color.FromArgb(28,30,36);
 lt.ForeColor=Color.FromArgb(230,230,235); lt.Font=T.Body; lt.AutoEllipsis=true; lt.TextAlign=ContentAlignment.MiddleLeft; lt.UseMnemonic=false;
 rt.ForeColor=Color.FromArgb(160,162,170); rt.Font=T.Small; rt.TextAlign=ContentAlignment.MiddleRight; rt.UseMnemonic=false;
 bar.Controls.Add(lt); bar.Controls.Add(rt);
 // The right label has a fixed width at the right edge, and the left label takes what is left
 // minus two paddings, so long names are cut with an ellipsis.
 bar.Resize+=(sender,e)=>{int pad=T.D(14); rt.Bounds=new Rectangle(bar.Width-pad-T.D(520),0,T.D(520),bar.Height);
  lt.Bounds=new Rectangle(pad,0,rt.Left-pad*2,bar.Height);};
 Controls.Add(canvas); Controls.Add(bar);
 // The first load waits for Shown, so the window handle exists for the BeginInvoke callbacks.
 Shown+=(sender,e)=>{LoadAt(idx); canvas.Focus();};
 FormClosing+=(sender,e)=>StopVideo();
 }

 void StopVideo() {
 if(wmp==null) return;
 wmp.StopPlay(); wmp.Visible=false;
 }

 // ---- 문서 미리보기 ----
 PreviewHost docHost;
 TextBox docText;
 ListView docSheet;
 void LoadAt(int i) {
 if(count==0)return;
 // With count 5, i=-1 gives ((-1%5)+5)%5 = 4 and i=5 gives 0, so the arrows cycle through the
 // list.
 idx=((i%count)+count)%count;
 RowData d=get(idx); this.cur=d;
 int my=++token;
 // The info callbacks are posted to the UI thread, so they always run after this reset of extra and
 // never have it cleared by it.
 fullBitmap=false; canvas.noUpscale=false; extra="";
 StopVideo();
 // The host and the text box are reused and only hidden, while the sheet is disposed because a new
 // one is built for each file.
 if(docHost!=null){try{docHost.Unload();}catch{} docHost.Visible=false;}
 if(docText!=null) docText.Visible=false;
 if(docSheet!=null){Controls.Remove(docSheet); docSheet.Dispose(); docSheet=null;}
 canvas.playBadge=false;
 canvas.empty="불러오는 중…";
 // The cached 512 thumbnail is a placeholder while the full load runs; with none, the canvas shows
 // the empty text.
 canvas.SetImage(d!=null && Media.CanThumb(d.Ext) ? ThumbCache.Peek(d.full,d.remote,512):null, false);
 Status();
 if(d==null)return;

 // ---- 문서(xlsx·csv·다큐멘트·hwp…) ----
 if(!d.isDir && d.remote==null && PreviewPane.IsDoc(d.Ext)){
  string ext=d.Ext;
  // Spreadsheet types skip the preview host and go to text extraction, which is later shown as a
  // table.
  bool sheet=ext==".xlsx"||ext==".xls"||ext==".xlsm"||ext==".xlsb"||ext==".csv"||ext==".ods";
  if(!sheet && PreviewHost.HasHandler(ext)){
   try{
    if(docHost==null){
     docHost=new PreviewHost(); docHost.Dock=DockStyle.Fill;
     Controls.Add(docHost); bar.SendToBack();
    }
    docHost.Visible=true; docHost.BringToFront();
    Cursor=Cursors.WaitCursor;
    // Open runs on the UI thread under a wait cursor; a false result or an exception falls through
    // to text extraction.
    bool ok=docHost.Open(d.full);
    Cursor=Cursors.Default;
    if(ok) return;
    docHost.Visible=false; // 실패하면 글자 표시로
   }catch{ Cursor=Cursors.Default; }
  }
  if(docText==null){
   docText=new TextBox(); docText.Multiline=true; docText.ReadOnly=true; docText.ScrollBars=ScrollBars.Vertical;
   docText.Dock=DockStyle.Fill; docText.BorderStyle=BorderStyle.None;
   docText.BackColor=Color.FromArgb(28,30,36); docText.ForeColor=Color.FromArgb(230,230,235);
   docText.Font=T.F(11,false);
   Controls.Add(docText); bar.SendToBack();
  }
  string path=d.full;
  var th=new Thread(()=>{
   byte[] img=null; string text=null, why=null;
   try{
    if(ext==".hwp"||ext==".hwpx") img=TextExtract.HwpPreviewImage(path);
    if(ext==".zip") text=TextExtract.ZipListing(path,2000);
    else text=TextExtract.Extract(path,400000,out why);
   }catch{}
   try{
    BeginInvoke((Action)(()=>{
     if(my!=token) return;
     // The order is table for spreadsheets, then text, then the first-page picture, then an icon
     // with the reason.
     if(!string.IsNullOrEmpty(text) && (ext==".xlsx"||ext==".xls"||ext==".xlsm"||ext==".xlsb"||ext==".csv"||ext==".ods")){
      if(docSheet!=null){Controls.Remove(docSheet); docSheet.Dispose();}
      docSheet=PreviewPane.MakeSheet(text, ext==".csv", true);
      Controls.Add(docSheet); docSheet.BringToFront();
      return;
     }
     if(!string.IsNullOrEmpty(text)){
      // CRLF is first folded to LF so existing pairs are not doubled when every LF becomes CRLF
      // for the multiline TextBox.
      docText.Text=(ext==".zip"?text.Replace("\t","    "):text).Replace("\r\n","\n").Replace("\n","\r\n");
      docText.Visible=true; docText.BringToFront(); docText.SelectionStart=0; docText.ScrollToCaret();
      return;
     }
     if(img!=null){
      // 첫 쪽 그림.
      try{ canvas.SetImage(Media.FromBytes(img,3000),false); }catch{}
      return;
     }
     canvas.empty=(why!=null?why+"라 안의 글을 볼 수 없어요":"안의 글을 읽을 수 없는 파일이에요")+" — Enter 로 열기";
     canvas.SetImage(Icons.Get(d.name,path,false,true),false);
    }));
   }catch{}
  });
  th.IsBackground=true; th.SetApartmentState(ApartmentState.STA); th.Start();
  return;
 }

 if(d.isDir || !Media.CanThumb(d.Ext)){ canvas.empty=d.isDir?"폴더예요 — Enter 로 열기":"미리보기가 없는 종류예요 — Enter 로 열기";
  // Remote rows pass a null path, so the icon is looked up without a local file.
  canvas.SetImage(Icons.Get(d.name, d.remote==null?d.full:null, d.isDir, true),false); return; }

 // 영상은 Windows Media Player(WMP)로 재생한다 -> WmpHost.
 if(Media.IsVid(d.Ext) && WmpHost.Available){
  string play=null;
  // Remote videos play through a local proxy URL; if that is null, the code falls through to the
  // picture path.
  if(d.remote!=null) play=App.I.LocalProxyUrl(d.remote); else play=d.full;
  if(play!=null){
   try{
    // The player is created once and reused; sending bar to the back makes it dock first, so the
    // fill controls take the remaining space above it.
    if(wmp==null){wmp=new WmpHost(); wmp.BeginInit(); wmp.Dock=DockStyle.Fill; Controls.Add(wmp); wmp.EndInit(); bar.SendToBack();}
    wmp.Visible=true; wmp.BringToFront();
    wmp.Play(play,false,true,false);
    return;
   }catch{ if(wmp!=null) wmp.Visible=false; } // 실패하면 사진 자리표로 간다
  }
 }

 RowData dd=d;
 Media.Sta(()=>{
  Bitmap full=null;
  try{
   if(dd.remote!=null){
    // Remote files are fetched only for Gdi types smaller than 62914560 bytes (60 MiB).
    if(Media.Gdi.Contains(dd.Ext) && dd.size<62914560L){
     string pu=Media.PeerUrl(dd.remote,"/api/file");
     if(pu!=null) full=Media.FromBytes(Media.Fetch(pu,15000),6000);
    }
   }else{
    full=Media.LoadFull(dd.full,6000);
   }
  }catch{ full=null; }
  try{
   BeginInvoke((Action)(()=>{
    // A stale bitmap is disposed here because nothing else holds it.
    if(my!=token){ if(full!=null)full.Dispose(); return; } // 상황이 바뀐 파일의 결과는 버린다
    if(full!=null){
     fullBitmap=true; canvas.noUpscale=true;
     canvas.SetImage(full,false);
    }else if(canvas.img==null){
     Bitmap pv=ThumbCache.Get(dd.full,dd.remote,512);
     if(pv!=null)canvas.SetImage(pv,false); else canvas.empty="그림을 열 수 없어요";
     canvas.Invalidate();
    }
    if(Media.IsVid(dd.Ext)) canvas.playBadge=true; // 재생 표시는 종류가 알려진 때 얹는다
    Status();
   }));
  }catch{}
 });
 if(d.remote==null){
  string path=d.full;
  Media.Sta(()=>{
   string info=Media.Info(path);
   try{ BeginInvoke((Action)(()=>{ if(my==token){ extra=info; Status(); } })); }catch{}
  });
 }
 }

 string extra="";
 Action<int> openReq;
 public event Action<int> OpenReq{add{openReq+=value;}remove{openReq-=value;}}
 public void TestLoad(){ LoadAt(idx); }

 void Status() {
 if(cur==null)return;
 RowData d=cur;
 lt.Text=d.name + (d.remote!=null?"   ("+d.dev+")":"");
 // A FitZoom of 0.4567 shows as 46%.
 string z = canvas.img!=null && fullBitmap ? "  ·  "+Math.Round((canvas.fit?canvas.FitZoom:canvas.zoom)*100)+"%":"";
 rt.Text=(extra.Length>0?extra+"  ·  ":"") + T.Size(d.size) + z + "  ·  " + (idx+1).ToString("N0") + " / " + count.ToString("N0") + "    ← → 넘기기 · 휠 확대 · Esc 닫기";
 }

 Point Center(){return new Point(canvas.Width/2, canvas.Height/2);}

 protected override bool ProcessCmdKey(ref Message msg, Keys k) {
 switch(k) {
 case Keys.Escape: case Keys.Space: Close(); return true;
 case Keys.Right: case Keys.Next: LoadAt(idx+1); return true;
 case Keys.Left: case Keys.Prior: LoadAt(idx-1); return true;
 case Keys.Home: LoadAt(0); return true;
 case Keys.End: LoadAt(count-1); return true;
 // The factors 1.25 and 0.8 are reciprocal, so one press of + and one of - return to the same
 // zoom.
 case Keys.Add: case Keys.Oemplus: canvas.ZoomAt(1.25f, Center()); return true;
 case Keys.Subtract: case Keys.OemMinus: canvas.ZoomAt(0.8f, Center()); return true;
 case Keys.D0: case Keys.NumPad0: canvas.FitNow(); return true;
 case Keys.D1: case Keys.NumPad1: canvas.Actual(Center()); return true;
 // The key is consumed even when nothing is loaded or no handler is subscribed.
 case Keys.Return: if(cur!=null && openReq!=null) openReq(idx); return true;}
 return base.ProcessCmdKey(ref msg, k); }

 protected override void Dispose(bool disposing){
 if(disposing && wmp!=null){ try{ wmp.StopPlay(); wmp.Dispose(); }catch{} }
 base.Dispose(disposing);
 }
 }
}
