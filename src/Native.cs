using System.Runtime.InteropServices;using System.Text.Json;
namespace RemoteSupport2528;
/// <summary>
/// Injects the operator's remote input on this desktop with SendInput. Buttons and keys that an
/// injected event pressed stay recorded until an injected event releases them, so ReleaseAll can
/// lift exactly those when control is paused or a batch was only partly accepted.
/// </summary>
internal static class Native{
    const uint MouseInput=0,KeyboardInput=1,Move=0x1,Wheel=0x800,Absolute=0x8000,VirtualDesk=0x4000,KeyUp=0x2,Extended=0x1;
    const ushort Ctrl=0x11,Shift=0x10,Alt=0x12,Win=0x5B;
    static readonly object gate=new();
    // Down flag of each held button (left 0x2, right 0x8, middle 0x20); its up flag is twice that.
    static readonly HashSet<uint> heldButtons=new();
    static readonly HashSet<ushort> heldKeys=new();
    static readonly Dictionary<string,ushort> namedKeys=new(){
        ["Enter"]=0x0D,["Tab"]=0x09,["Escape"]=0x1B,["Backspace"]=0x08,["Delete"]=0x2E,["Space"]=0x20,[" "]=0x20,
        ["ArrowLeft"]=0x25,["ArrowUp"]=0x26,["ArrowRight"]=0x27,["ArrowDown"]=0x28,["Home"]=0x24,["End"]=0x23,
        ["PageUp"]=0x21,["PageDown"]=0x22,["Insert"]=0x2D,["Meta"]=Win,["Pause"]=0x13,["PrintScreen"]=0x2C,
        ["Control"]=Ctrl,["Shift"]=Shift,["Alt"]=Alt,["ContextMenu"]=0x5D};
    internal static void Input(JsonElement input,Rectangle bounds){
        string type=Text(input,"type");
        if(type=="key"){Key(KeyCode(Text(input,"key")),Flag(input,"ctrl"),Flag(input,"shift"),Flag(input,"alt"),Flag(input,"win"));return;}
        if(type is not("move" or "down" or "up" or "wheel"))throw new InvalidOperationException("지원하지 않는 원격 입력입니다: "+type);
        var moveTo=MouseMove(input,bounds);
        if(type=="move")Send(moveTo);
        else if(type=="wheel"){
            // Windows' sign: positive turns the wheel away from the user.
            double delta=Number(input,"delta");
            if(!(Math.Abs(delta)<=short.MaxValue))throw new InvalidOperationException("원격 휠 입력이 올바르지 않습니다.");
            Send(moveTo,Mouse(0,0,Wheel,unchecked((uint)(int)Math.Round(delta))));}
        else{
            uint down=Text(input,"button") switch{"left"=>0x2,"right"=>0x8,"middle"=>0x20,_=>throw new InvalidOperationException("지원하지 않는 마우스 버튼입니다.")};
            Send(moveTo,Mouse(0,0,type=="down"?down:down*2,0));}
    }
    /// <summary>Never throws: it runs when control is paused, and what SendInput refuses stays recorded for the next call.</summary>
    internal static void ReleaseAll(){lock(gate){
        if(heldButtons.Count==0&&heldKeys.Count==0)return;
        try{Send(heldButtons.Select(b=>Mouse(0,0,b*2,0)).Concat(heldKeys.Select(k=>Keyboard(k,true))).ToArray());}catch(InvalidOperationException){}}}
    internal static void Paste()=>Key(0x56,true,false,false,false);
    static void Key(ushort key,bool ctrl,bool shift,bool alt,bool win){
        // A modifier that is also the key itself (key "Control" with ctrl) is pressed once.
        var modifiers=new[]{(ctrl,Ctrl),(shift,Shift),(alt,Alt),(win,Win)}.Where(m=>m.Item1&&m.Item2!=key).Select(m=>m.Item2).ToList();
        var events=modifiers.Select(m=>Keyboard(m,false)).ToList();
        events.Add(Keyboard(key,false));events.Add(Keyboard(key,true));
        for(int i=modifiers.Count-1;i>=0;i--)events.Add(Keyboard(modifiers[i],true));
        Send(events.ToArray());
    }
    static ushort KeyCode(string key){
        if(namedKeys.TryGetValue(key,out ushort code))return code;
        if(key.Length==1&&(key[0] is >='a' and <='z' or >='A' and <='Z' or >='0' and <='9'))return char.ToUpperInvariant(key[0]);
        if(key.Length is 2 or 3&&key[0]=='F'&&int.TryParse(key.Substring(1),out int f)&&f is >=1 and <=12)return(ushort)(0x6F+f);
        throw new InvalidOperationException("지원하지 않는 키입니다: "+key);
    }
    /// <summary>
    /// Maps like FileDropTargetResolver.MapPoint onto the monitor, then onto 0..65535 over the
    /// whole virtual desktop, first pixel to 0 and last to 65535, which is what VIRTUALDESK expects.
    /// </summary>
    static INPUT MouseMove(JsonElement input,Rectangle bounds){
        double x=Number(input,"x"),y=Number(input,"y");
        if(!(x>=0&&x<=1&&y>=0&&y<=1)||bounds.Width<1||bounds.Height<1)throw new InvalidOperationException("원격 입력의 화면 위치가 올바르지 않습니다.");
        var screen=SystemInformation.VirtualScreen;
        int px=bounds.Left+(int)Math.Round(x*(bounds.Width-1)),py=bounds.Top+(int)Math.Round(y*(bounds.Height-1));
        return Mouse((int)Math.Round((px-screen.Left)*65535.0/Math.Max(1,screen.Width-1)),(int)Math.Round((py-screen.Top)*65535.0/Math.Max(1,screen.Height-1)),Move|Absolute|VirtualDesk,0);
    }
    static string Text(JsonElement e,string name)=>e.ValueKind==JsonValueKind.Object&&e.TryGetProperty(name,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString()!:"";
    static double Number(JsonElement e,string name)=>e.ValueKind==JsonValueKind.Object&&e.TryGetProperty(name,out var v)&&v.ValueKind==JsonValueKind.Number?v.GetDouble():double.NaN;
    static bool Flag(JsonElement e,string name)=>e.ValueKind==JsonValueKind.Object&&e.TryGetProperty(name,out var v)&&v.ValueKind==JsonValueKind.True;
    static INPUT Mouse(int dx,int dy,uint flags,uint data)=>new(){type=MouseInput,u=new(){mi=new(){dx=dx,dy=dy,mouseData=data,dwFlags=flags}}};
    // Arrows, Home/End, PageUp/PageDown, Insert/Delete, PrintScreen, Windows and menu keys are extended keys.
    static INPUT Keyboard(ushort key,bool up)=>new(){type=KeyboardInput,u=new(){ki=new(){wVk=key,dwFlags=(up?KeyUp:0)|(key is >=0x21 and <=0x28 or 0x2C or 0x2D or 0x2E or Win or 0x5D?Extended:0)}}};
    /// <summary>Only the events SendInput accepted change what is recorded as held.</summary>
    static void Send(params INPUT[] inputs){lock(gate){
        uint sent=SendInput((uint)inputs.Length,inputs,Marshal.SizeOf<INPUT>());
        foreach(var i in inputs.Take((int)sent)){
            if(i.type==KeyboardInput){if((i.u.ki.dwFlags&KeyUp)!=0)heldKeys.Remove(i.u.ki.wVk);else heldKeys.Add(i.u.ki.wVk);}
            else foreach(uint b in new uint[]{0x2,0x8,0x20}){if((i.u.mi.dwFlags&b)!=0)heldButtons.Add(b);if((i.u.mi.dwFlags&b*2)!=0)heldButtons.Remove(b);}}
        if(sent<inputs.Length)throw new InvalidOperationException("원격 입력을 Windows에 전달하지 못했습니다. (오류 "+Marshal.GetLastWin32Error()+")");}}
    // The union is aligned like the pointer-sized dwExtraInfo, so it starts at offset 8 and INPUT is
    // 40 bytes on x64, and at offset 4 with 28 bytes on x86, as Windows lays them out.
    struct INPUT{public uint type;public InputUnion u;}
    [StructLayout(LayoutKind.Explicit)]struct InputUnion{[FieldOffset(0)]public MOUSEINPUT mi;[FieldOffset(0)]public KEYBDINPUT ki;}
#pragma warning disable CS0649 // time, wScan and dwExtraInfo are left 0: Windows stamps the time itself.
    struct MOUSEINPUT{public int dx,dy;public uint mouseData,dwFlags,time;public nint dwExtraInfo;}
    struct KEYBDINPUT{public ushort wVk,wScan;public uint dwFlags,time;public nint dwExtraInfo;}
#pragma warning restore CS0649
    [DllImport("user32.dll",SetLastError=true)]static extern uint SendInput(uint count,INPUT[] inputs,int size);
}
