using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
public sealed class GoogleLens
{
public static readonly GoogleLens Instance = new GoogleLens();
/// <summary>
/// The prepared page always targets this language. A translation into another target reopens the
/// page with that target.
/// </summary>
const string ImagesPage="https://translate.google.com/?sl=auto&tl=th&op=images";
// where the picture goes: a hidden Google field that accepts pictures
const string ImageInput="document.querySelector('input[type=file][accept*=\"image\"]')";
public static string DataRoot;
[DllImport("kernel32.dll",CharSet=CharSet.Unicode)]
static extern IntPtr LoadLibrary(string path);
// a form that never takes the focus or shows in the taskbar
sealed class HiddenForm:Form
{
protected override bool ShowWithoutActivation{get{return true;}}
protected override CreateParams CreateParams
{
get{
CreateParams p=base.CreateParams;
// no focus and hidden from alt-tab: it must never be seen
p.ExStyle|=0x08000000|0x00000080;
return p;
}
}
}
Form form;
WebView2 view;
// the browser, loaded once; translations reuse it
Task starting;
Task preparing;
public bool Busy{get;private set;}
public string Step{get;private set;}
bool prepared;
public bool Prepared{get{return prepared;}}
static byte[] Embedded(string name)
{
using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
{
// When the resource is absent, the loader must already be in the folder or the load below fails.
if(s==null)return null;
using(MemoryStream m=new MemoryStream())
{
s.CopyTo(m);
return m.ToArray();
}
}
}
// start the browser ahead of the first translation
public void Warm()
{
try
{
// A translation in progress will prepare the page itself when it finishes.
if(!Busy) Prepare();
}
catch
{
}
}
// load the page and switch it to pictures, once
Task Prepare()
{
// A running preparation is shared by all callers, and a new one starts only after the last has
// finished, so the page is never loaded twice at once.
if(preparing==null||preparing.IsCompleted)preparing=PrepareCore();
return preparing;
}
async Task PrepareCore()
{
// This stays false while loading, so a translation never treats a half-loaded page as ready.
prepared=false;
try
{
await WithinTask(EnsureStarted(),40000,"the browser did not start");
await Within(Navigate(ImagesPage),30000,"Google Translate did not open");
bool found=false;
for(int i=0;i<40 && !found;i++)
{
// switch to pictures while the page is only in the background
await Eval("(()=>{const b=Array.from(document.querySelectorAll('button,[role=tab]')).find(x=>(x.getAttribute('aria-label')||'').trim()=='Image translation'); if(b) b.click(); return 1})()");
found=(await Eval("!!"+ImageInput))=="true";
if(!found)await Task.Delay(200);
}
prepared=found;
}
catch
{
prepared=false;
}
}
Task EnsureStarted()
{
// A start that is pending or has succeeded is reused, and only a faulted start is retried, so the
// browser window is made once.
if(starting==null||starting.IsFaulted)starting=Start();
return starting;
}
async Task Start()
{
Step="starting the browser";
// When DataRoot is null, the browser files go under the temp folder.
string root=DataRoot??Path.GetTempPath();
// the loader in this folder, so the path inside the exe is never used
string data=Path.Combine(root,"webview2");
Directory.CreateDirectory(data);
string loader=Path.Combine(data,"WebView2Loader.dll");
byte[] dll=Embedded("WebView2Loader.dll");
if(dll!=null)
{
FileInfo have=File.Exists(loader)?new FileInfo(loader):null;
// The loader is rewritten only when its size differs, so a file of the same length is kept as it
// is.
if(have==null||have.Length!=dll.Length)File.WriteAllBytes(loader,dll);
}
if(LoadLibrary(loader)==IntPtr.Zero)
throw new InvalidOperationException("WebView2Loader.dll could not be loaded");
// the window of a start that failed is closed before another is made
if(form!=null)form.Dispose();
form=new HiddenForm();
// kept off screen, so translating never steals the window
form.FormBorderStyle=FormBorderStyle.None;
form.StartPosition=FormStartPosition.Manual;
form.ShowInTaskbar=false;
form.Left=-30000;
form.Top=-30000;
form.Width=1100;
form.Height=800;
view=new WebView2{Dock=DockStyle.Fill,CreationProperties=new CoreWebView2CreationProperties{UserDataFolder=Path.Combine(data,"profile")}};
form.Controls.Add(view);
form.Show();
await view.EnsureCoreWebView2Async(null);
}
// runs a browser call, but gives up if it takes too long
static async Task<T> Within<T>(Task<T> task,int ms,string what)
{
// On timeout this throws, but the browser call is not cancelled and keeps running in the
// background.
if(await Task.WhenAny(task,Task.Delay(ms))!=task)throw new TimeoutException(what);
return await task;
}
static async Task WithinTask(Task task,int ms,string what)
{
if(await Task.WhenAny(task,Task.Delay(ms))!=task)throw new TimeoutException(what);
await task;
}
async Task<string> Eval(string js)
{
return await view.CoreWebView2.ExecuteScriptAsync(js);
}
async Task<Dictionary<string,object>> Cdp(string method,Dictionary<string,object> args)
{
JavaScriptSerializer ser=new JavaScriptSerializer();
// The returned picture comes back as base64 text, which can be larger than the serializer's
// default limit.
ser.MaxJsonLength=int.MaxValue;
string raw=await view.CoreWebView2.CallDevToolsProtocolMethodAsync(method,ser.Serialize(args));
return ser.DeserializeObject(raw) as Dictionary<string,object>;
}
Task<bool> Navigate(string url)
{
TaskCompletionSource<bool> done=new TaskCompletionSource<bool>();
EventHandler<CoreWebView2NavigationCompletedEventArgs> handler=null;
// The handler removes itself, so each navigation completes only its own task. A failed load gives
// false rather than an exception.
handler=(s,e)=>{view.CoreWebView2.NavigationCompleted-=handler;done.TrySetResult(e.IsSuccess);};
view.CoreWebView2.NavigationCompleted+=handler;
view.CoreWebView2.Navigate(url);
return done.Task;
}
// The page turns the chosen file into a translated picture and shows
// it on the page. Returns its PNG bytes.
public async Task<byte[]> TranslateAsync(string pngPath,string target)
{
if(Busy)throw new InvalidOperationException("Google is still busy with the last picture");
Busy=true;
try
{
if(preparing!=null&&!preparing.IsCompleted)
{
await preparing;
}
// the first use pays for starting the browser; others reuse it
await WithinTask(EnsureStarted(),40000,"the browser did not start");
// The page counts as ready only if it was prepared for this target and the picture field still
// exists.
bool ready=prepared&&ImagesPage.Contains("&tl="+target+"&")&&(await Eval("!!"+ImageInput))=="true";
// a prepared page is used once; if it is not ready, open it now
prepared=false;
if(!ready)
{
Step="opening Google Translate";
await Within(Navigate("https://translate.google.com/?sl=auto&tl="+target+"&op=images"),30000,"Google Translate did not open");
}
Step="choosing images";
// When the page is ready, found starts true and the loop below is skipped.
bool found=ready;
// The loop tries at most 40 times with a 200 ms pause, so it waits about 8 s plus the script time.
for(int i=0;i<40 && !found;i++)
{
// switch to pictures, then check the button is really there
await Eval("(()=>{const b=Array.from(document.querySelectorAll('button,[role=tab]')).find(x=>(x.getAttribute('aria-label')||'').trim()=='Image translation'); if(b) b.click(); return 1})()");
found=(await Eval("!!"+ImageInput))=="true";
if(!found)await Task.Delay(200);
}
if(!found)throw new InvalidOperationException("the page has no place for a picture (Google changed it?)");
Step="sending the picture";
// give the page the picture itself through the DevTools protocol
Dictionary<string,object> evaluated=await Cdp("Runtime.evaluate",new Dictionary<string,object>{{"expression",ImageInput}});
Dictionary<string,object> field=evaluated["result"] as Dictionary<string,object>;
if(field==null||!field.ContainsKey("objectId"))throw new InvalidOperationException("the place for a picture could not be reached");
await Cdp("DOM.setFileInputFiles",new Dictionary<string,object>{{"files",new object[]{pngPath}},{"objectId",field["objectId"]}});
Step="Google is translating";
// the page shows the result as a picture once it is done
bool shown=false;
// The loop checks 80 times at 150 ms, so it waits about 12 s plus the script time.
for(int i=0;i<80 && !shown;i++)
{
shown=(await Eval("[...document.images].some(i=>i.src.startsWith('blob:')&&i.naturalWidth>100)"))=="true";
if(!shown)await Task.Delay(150);
}
if(!shown)throw new TimeoutException("Google did not give the translated picture");
Step="taking the translated picture";
// a picture on the page stays where it is, so no clipboard is needed
Dictionary<string,object> read=await Cdp("Runtime.evaluate",new Dictionary<string,object>{{"expression","(async()=>{const img=[...document.images].find(i=>i.src.startsWith('blob:')&&i.naturalWidth>100); const r=await fetch(img.src); const b=await r.blob(); return await new Promise(res=>{const f=new FileReader(); f.onload=()=>res(f.result); f.readAsDataURL(b);});})()"},{"awaitPromise",true},{"returnByValue",true}});
Dictionary<string,object> res=read["result"] as Dictionary<string,object>;
string picked=res!=null&&res.ContainsKey("value")?res["value"] as string:null;
if(string.IsNullOrEmpty(picked)||!picked.StartsWith("data:"))
throw new InvalidOperationException("the translated picture could not be read");
// For "data:image/png;base64,AAAA", only "AAAA" after the first comma is decoded.
return Convert.FromBase64String(picked.Substring(picked.IndexOf(',')+1));
}
finally
{
Busy=false;
Step="";
// prepare the page again for the next picture
try
{
// Failures while preparing again are swallowed so they never replace the translation's own result
// or error.
if(view!=null&&view.CoreWebView2!=null)Prepare();
}
catch
{
}
}
}
}
