using System.Text.Json;

namespace Lorrolix.Shell;

/// <summary>
/// Builds JavaScript sources that the page evaluates. Each script returns a JSON string. All
/// scripts share one registry object on window.__lorrolixFloatingPlayers, and that registry keys
/// each player descriptor by its lease id.
/// </summary>
internal static class MusicPlaybackScripts
{
    private const string Selection = """
const media=[...document.querySelectorAll('video,audio')].filter(m=>m.isConnected&&m.readyState>=2).sort((a,b)=>Number(a.paused)-Number(b.paused));
""";
    /// <summary>
    /// Uses s, m and registry, which Reference declares. Opacity is put back only while it still
    /// holds the '0 !important' set here, so a value the page changed later is left alone. The
    /// isolation override is reference-counted per container. With two leases on one container the
    /// count is 2, so the first restore leaves isolation set and the second puts it back.
    /// </summary>
    private const string SourcePresentation = """
const restoreSourcePicture=()=>{
  const p=s.sourcePicture;if(!p)return;
  if(p.video.style.getPropertyValue('opacity')==='0'&&p.video.style.getPropertyPriority('opacity')==='important'){
    if(p.value)p.video.style.setProperty('opacity',p.value,p.priority);else p.video.style.removeProperty('opacity');
  }
  p.mask.remove();p.observer?.disconnect();
  const layer=registry.sourceLayers?.get(p.container);
  if(layer&&--layer.count===0){
    if(p.container.style.getPropertyValue('isolation')==='isolate'&&p.container.style.getPropertyPriority('isolation')==='important'){
      if(layer.value)p.container.style.setProperty('isolation',layer.value,layer.priority);else p.container.style.removeProperty('isolation');
    }
    registry.sourceLayers.delete(p.container);
  }
  window.removeEventListener('resize',p.place);window.removeEventListener('scroll',p.place,true);
  delete s.sourcePicture;
};
const suppressSourcePicture=()=>{
  if(s.provider!=='youtube'||s.kind!=='video'||!m||!document.body)return;
  if(s.sourcePicture?.video===m){s.sourcePicture.place();return;}
  restoreSourcePicture();
  const mask=document.createElement('div');mask.dataset.lorrolixSourcePlaceholder=s.id;
  mask.setAttribute('role','note');mask.textContent='Playing in Lorrolix pop-out';
  // Stay in the media layer: player controls, captions and page overlays remain above it.
  const container=m.closest('.html5-video-container')||m.parentElement;if(!container)return;
  const layers=registry.sourceLayers||(registry.sourceLayers=new Map());let layer=layers.get(container);
  if(!layer){layer={count:0,value:container.style.getPropertyValue('isolation'),priority:container.style.getPropertyPriority('isolation')};
    layers.set(container,layer);container.style.setProperty('isolation','isolate','important');}layer.count++;
  mask.style.cssText='position:absolute!important;background:#000!important;color:#b9b1a6!important;font:13px system-ui!important;align-items:center!important;justify-content:center!important;pointer-events:none!important;z-index:0!important;box-sizing:border-box!important;';
  const p={video:m,mask,container,value:m.style.getPropertyValue('opacity'),priority:m.style.getPropertyPriority('opacity')};
  p.place=()=>{const r=p.video.getBoundingClientRect(),parent=mask.offsetParent,base=parent?.getBoundingClientRect();
    mask.style.setProperty('display',p.video.isConnected&&r.width>0&&r.height>0?'flex':'none','important');
    const left=r.left-(base?.left||0)+(parent?parent.scrollLeft:window.scrollX)-(parent?.clientLeft||0);
    const top=r.top-(base?.top||0)+(parent?parent.scrollTop:window.scrollY)-(parent?.clientTop||0);
    for(const [key,value] of Object.entries({left,top,width:r.width,height:r.height}))mask.style.setProperty(key,value+'px','important');};
  container.append(mask);s.sourcePicture=p;m.style.setProperty('opacity','0','important');p.place();
  window.addEventListener('resize',p.place,{passive:true});window.addEventListener('scroll',p.place,{passive:true,capture:true});
  if(typeof ResizeObserver==='function'){p.observer=new ResizeObserver(p.place);p.observer.observe(m);}
};
""";
    /// <summary>
    /// Uses s and registry, which must already be declared. Only the first 500 buttons are scanned,
    /// and only enabled, rendered ones count. Provider selectors are tried before label matching.
    /// Bare "previous" and "next" labels are never used for the 'custom' provider.
    /// </summary>
    private const string Controls = """
const usable=b=>!!b&&!b.disabled&&b.getAttribute('aria-disabled')!=='true'&&b.getClientRects().length>0;
const buttons=[...document.querySelectorAll('button,[role="button"]')].slice(0,500);
const named=(pattern)=>buttons.find(b=>usable(b)&&pattern.test((b.getAttribute('aria-label')||b.getAttribute('title')||'').trim()));
const exact=selector=>{const b=document.querySelector(selector);return usable(b)?b:null;};
const controls={
  toggle:(s.provider==='spotify'?exact('[data-testid="control-button-playpause"]'):null)||named(/^(play|pause|resume)( (song|track|music|playback))?$|^play\s*\/\s*pause$/i),
  previous:(s.provider==='spotify'?exact('[data-testid="control-button-skip-back"]'):s.provider==='youtube'?exact('.ytp-prev-button'):null)||named(/^(previous (track|song)|skip back)$/i)||(s.provider!=='custom'?named(/^(previous|backward)$/i):null),
  next:(s.provider==='spotify'?exact('[data-testid="control-button-skip-forward"]'):s.provider==='youtube'?exact('.ytp-next-button'):null)||named(/^(next (track|song|video)|skip forward)$/i)||(s.provider!=='custom'?named(/^(next|forward)$/i):null),
  repeat:(s.provider==='spotify'?exact('[data-testid="control-button-repeat"]'):null)||named(/^(repeat( (off|on|one|track|song|all))?|(enable|disable|turn on|turn off) repeat)$/i)
};
const handler=action=>typeof registry.handlers?.[action]==='function'?registry.handlers[action]:null;
const action=(button,sessionAction)=>!!button||!!handler(sessionAction);
""";

    /// <summary>
    /// JsonSerializer turns the lease into a quoted JavaScript string literal. This snippet
    /// declares registry, s and m for the code that follows. It returns early with exists:false, so
    /// it only works inside a function body.
    /// </summary>
    private static string Reference(string lease) =>
        "const registry=window.__lorrolixFloatingPlayers;const s=registry?.leases[" + JsonSerializer.Serialize(lease) + "];" +
        "if(!s)return JSON.stringify({exists:false,error:'This playback source has retired.'});" +
        // Spotify reuses its player element while changing tracks. If its descriptor lost that element,
        // recover it only when exactly one playable player remains on the page.
        "let m=s.media?.isConnected?s.media:null;" +
        "if(!m&&s.kind==='audio'&&s.provider==='spotify'){const candidates=[...document.querySelectorAll('video,audio')].filter(x=>x.isConnected&&x.readyState>=2);if(candidates.length===1){m=candidates[0];s.media=m;}}";

    /// <summary>
    /// Playing media sorts first because Number(false) is 0. Video mode ignores elements whose
    /// videoWidth is still 0. If a lease already covers the same element and kind, its id is
    /// returned and nothing is registered twice. The registry is stored on window only after every
    /// check passes, so a failed attach leaves no global. setActionHandler is wrapped once per
    /// registry. Only callbacks the page registers after that wrap reach registry.handlers, and
    /// only while this registry is still the current one.
    /// </summary>
    internal static string Attach(string lease, string provider, bool audioOnly = false) =>
        "(async()=>{const media=[...document.querySelectorAll('video,audio')].filter(m=>m.isConnected&&m.readyState>=2).sort((a,b)=>Number(a.paused)-Number(b.paused));" +
        "const audioOnly=" + (audioOnly ? "true" : "false") + ";" +
        "const registry=window.__lorrolixFloatingPlayers||{leases:Object.create(null),handlers:{}};" +
        "const candidates=audioOnly?media:media.filter(m=>m.tagName==='VIDEO'&&m.videoWidth>0);" +
        "const used=m=>Object.values(registry.leases).find(s=>s.media===m&&s.kind===(audioOnly?'audio':m.tagName==='VIDEO'&&m.videoWidth>0?'video':'audio'));" +
        "const m=candidates.find(m=>!used(m))||candidates[0]||media[0]||null;const existing=m?used(m):Object.values(registry.leases).find(s=>s.kind==='audio');if(existing)return JSON.stringify({existingLease:existing.id,kind:existing.kind});const s={id:" + JsonSerializer.Serialize(lease) + ",provider:" + JsonSerializer.Serialize(provider) + ",media:m,viewportWidth:innerWidth,viewportHeight:innerHeight,kind:!audioOnly&&m?.tagName==='VIDEO'&&m.videoWidth>0?'video':'audio'};" +
        Controls +
        "if(!m&&!controls.toggle)return JSON.stringify({error:'Start playback in the original music tab first. This website does not expose supported playback controls.'});\n" +
        "if(s.kind==='video'&&m.mediaKeys)return JSON.stringify({error:'This protected video cannot be displayed in a Lorrolix floating window. Use its original source tab.'});\n" +
        "window.__lorrolixFloatingPlayers=registry;registry.leases[s.id]=s;\n" +
        "const session=navigator.mediaSession;\n" +
        "if(!registry.session&&session&&typeof session.setActionHandler==='function'){\n" +
        "  registry.session=session;registry.originalSetActionHandler=session.setActionHandler;\n" +
        "  registry.actionBridge=function(action,callback){const result=registry.originalSetActionHandler.call(this,action,callback);if(window.__lorrolixFloatingPlayers===registry)registry.handlers[action]=callback;return result;};\n" +
        "  try{session.setActionHandler=registry.actionBridge;}catch{}\n}\n" +
        "return JSON.stringify({kind:s.kind});\n})()";

    internal static string Poll(string lease)
    {
        // When there is no element, paused falls back to the media-session state. After that it
        // uses the toggle label: a label starting with "play" or "resume" means playback is
        // paused. Text fields are capped at 256 characters and artwork at 4096. A relative artwork
        // URL resolves against the page, and an unparsable one becomes ''.
        return "(()=>{" + Reference(lease) + Controls +
        "const metadata=navigator.mediaSession?.metadata;\n" +
        "const paused=m?m.paused:navigator.mediaSession?.playbackState==='playing'?false:!!controls.toggle&&/^play|^resume/i.test(controls.toggle.getAttribute('aria-label')||controls.toggle.getAttribute('title')||'');\n" +
        "const cover=s.provider==='spotify'?document.querySelector('[data-testid=\"now-playing-widget\"] img,[data-testid=\"cover-art-image\"]'):\n" +
        "  s.provider==='apple'?document.querySelector('.web-chrome-playback-lcd__artwork img,.web-chrome-playback-controls__artwork img'):document.querySelector('[data-lorrolix-artwork],[data-player-artwork]');\n" +
        "const raw=metadata?.artwork?.find(a=>a.src)?.src||cover?.currentSrc||cover?.src||'';\n" +
        "let artwork='';try{artwork=raw?new URL(raw,location.href).href:'';}catch{}\n" +
        "return JSON.stringify({exists:!!m||s.kind==='audio'&&!!controls.toggle,paused,\n" +
        "  title:(metadata?.title||document.title||'Your source tab').slice(0,256),artist:(metadata?.artist||'').slice(0,256),artwork:artwork.slice(0,4096),\n" +
        "  canToggle:!!m||action(controls.toggle,paused?'play':'pause'),canStop:!!m||!!handler('stop'),\n" +
        "  canPrevious:action(controls.previous,'previoustrack'),canNext:action(controls.next,'nexttrack'),canRepeat:!!m||!!controls.repeat,\n" +
        "  repeating:controls.repeat?controls.repeat.getAttribute('aria-pressed')==='true'||controls.repeat.getAttribute('aria-checked')==='true':!!m?.loop,\n" +
        "  canVolume:!!m,volume:m?.volume??1,muted:!!m?.muted});\n})()";
    }

    /// <summary>
    /// A missing or non-finite volume becomes null. A finite one is clamped, so 1.4 becomes 1 and
    /// -0.2 becomes 0. The action name is lowercased to match the switch labels. Video toggles
    /// drive the element directly. Audio prefers the page button so the site's own player state
    /// follows. Stop rewinds only when the duration is finite and a seekable range exists. Any
    /// volume above 0 also unmutes.
    /// </summary>
    internal static string Command(string lease, MusicPlaybackAction action, double? volume = null) =>
        "(async()=>{" + Reference(lease) + Controls + "const volume=" + JsonSerializer.Serialize(double.IsFinite(volume ?? double.NaN) ? (double?)Math.Clamp(volume!.Value, 0d, 1d) : null) + ";const requested=" + JsonSerializer.Serialize(action.ToString().ToLowerInvariant()) + ";" +
        "const invoke=(button,name)=>{if(button){button.click();return true;}const callback=handler(name);if(callback){callback({action:name});return true;}return false;};\n" +
        "let applied=false;\nswitch(requested){\n" +
        "  case 'toggle':\n" +
        "    if(s.kind==='video'&&m){if(m.paused)await m.play();else m.pause();applied=true;}\n" +
        "    else if(controls.toggle)applied=invoke(controls.toggle,'play');\n    else if(m){if(m.paused)await m.play();else m.pause();applied=true;}\n" +
        "    else applied=invoke(null,navigator.mediaSession?.playbackState==='playing'?'pause':'play');break;\n" +
        "  case 'stop':if(m){m.pause();if(Number.isFinite(m.duration)&&m.seekable?.length)m.currentTime=m.seekable.start(0);applied=true;}else applied=invoke(null,'stop');break;\n" +
        "  case 'previous':applied=invoke(controls.previous,'previoustrack');break;\n  case 'next':applied=invoke(controls.next,'nexttrack');break;\n" +
        "  case 'repeat':if(controls.repeat){controls.repeat.click();applied=true;}else if(m){m.loop=!m.loop;applied=true;}break;\n" +
        "  case 'volume':if(m&&volume!==null){m.volume=volume;if(volume>0)m.muted=false;applied=true;}break;\n" +
        "  case 'togglemute':if(m){m.muted=!m.muted;applied=true;}break;\n}\n" +
        "return JSON.stringify({exists:true,applied,error:applied?'':'This website does not expose that playback control.'});\n})()";

    /// <summary>
    /// The source picture is restored before the lease is deleted. Once no leases remain, the
    /// original setActionHandler is put back only if the bridge is still installed. The global is
    /// removed only while it still points at this registry.
    /// </summary>
    internal static string Retire(string lease) =>
        "(async()=>{" + Reference(lease) + SourcePresentation + "restoreSourcePicture();\n" +
        "if(s.canvas){s.canvas.width=s.canvas.height=0;s.canvas=null;}\n" +
        "delete registry.leases[s.id];\n" +
        "if(Object.keys(registry.leases).length===0){\n" +
        "  if(registry.session?.setActionHandler===registry.actionBridge)registry.session.setActionHandler=registry.originalSetActionHandler;\n" +
        "  if(window.__lorrolixFloatingPlayers===registry)delete window.__lorrolixFloatingPlayers;\n}\n" +
        "return '{}';})()";

    /// <summary>
    /// The canvas shrinks to fit 960×540 and never enlarges. For example, 1920×1080 gives scale 0.5
    /// and a 960×540 canvas, while 640×360 keeps scale 1. The page video is hidden only after
    /// toDataURL succeeds, so a failing draw leaves it visible. The surface clip is capped at 8192
    /// per side. A zero-size element returns the last saved viewport size instead.
    /// </summary>
    internal static string Frame(string lease) =>
        "(()=>{" + Reference(lease) + SourcePresentation + "if(!m||m.tagName!=='VIDEO'){restoreSourcePicture();return JSON.stringify({exists:false});}\n" +
        // A protected video has no readable pixels; keep the original source available.
        "if(m.mediaKeys){restoreSourcePicture();return JSON.stringify({exists:true,unsupported:'Protected video cannot be captured. Use the source tab.'});}\n" +
        "const maximumWidth=960,maximumHeight=540;\n" +
        // A successful canvas enlarges a 1080p picture from 960×540 pixels. Only after a concrete
        // tainted/detached failure does this lease switch irreversibly to native surface duplication.
        "if(!s.surfaceCapture){\n" +
        "  try{\n" +
        "    const canvas=s.canvas||(s.canvas=document.createElement('canvas'));\n" +
        "    const scale=Math.min(1,maximumWidth/m.videoWidth,maximumHeight/m.videoHeight);\n" +
        "    if(!(scale>0))return JSON.stringify({exists:true,waiting:true});\n" +
        "    const width=Math.max(1,Math.round(m.videoWidth*scale)),height=Math.max(1,Math.round(m.videoHeight*scale));\n" +
        "    if(canvas.width!==width||canvas.height!==height){canvas.width=width;canvas.height=height;}\n" +
        "    canvas.getContext('2d',{alpha:false}).drawImage(m,0,0,width,height);\n" +
        "    const data=canvas.toDataURL('image/jpeg',.72);suppressSourcePicture();\n" +
        "    return JSON.stringify({exists:true,data,time:m.currentTime,sourceSuppressed:!!s.sourcePicture});\n" +
        "  }catch(error){s.surfaceCapture=true;if(s.canvas){s.canvas.width=s.canvas.height=0;s.canvas=null;}}\n}\n" +
        "restoreSourcePicture();\nconst bounds=m.getBoundingClientRect();\n" +
        "if(bounds.width<=0||bounds.height<=0)return JSON.stringify({exists:true,needsViewport:true,width:s.viewportWidth,height:s.viewportHeight});\n" +
        "if(innerWidth>0&&innerHeight>0){s.viewportWidth=innerWidth;s.viewportHeight=innerHeight;}\n" +
        // Convert getBoundingClientRect to CSS document coordinates for CDP's logical-pixel clip.
        "const x=Math.max(0,bounds.left+scrollX),y=Math.max(0,bounds.top+scrollY);\n" +
        "return JSON.stringify({exists:true,surface:true,x,y,width:Math.min(bounds.width,8192),height:Math.min(bounds.height,8192),time:m.currentTime});\n})()";
}
