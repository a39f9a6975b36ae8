/*
 * Builds square skill-button bitmaps and their animation frames from skill data and icon art. The
 * static constructor loads the embedded icon tables once, and Effect picks and caches each skill's
 * picture from a user file, the pixel set or the embedded set. Render draws a button at three
 * times its final size through RenderRaw, which stacks a gradient, the icon, stars or a letter,
 * the cooldown sweep, the name, the frame, the key tab and the dragon border, then shrinks the
 * result. ReadyGlow and BuffShimmer add one animation frame to a finished button and share the
 * cached Perimeter point lists. CountText and Carved draw labels and panels on their own.
 */
using System; using System.Linq; using System.Drawing; using System.Drawing.Drawing2D; using System.Collections.Generic;
namespace Misazo.Art;
public static class CellArt {
    /// <summary>
    /// CdSteps, GlowSteps, BuffSteps and DragonSteps are frame counts: cdstep is divided by
    /// CdSteps, glow steps run from 0 to GlowSteps-1, and dragon and buff phases wrap after their
    /// counts. UltCd is the cooldown at or above which a skill can count as an ultimate.
    /// </summary>
    public const int CdSteps=48, GlowSteps=32, BuffSteps=16, DragonSteps=36, UltCd=120, GlowLaps=2;
    public const double GlowSec=1.6, BuffSec=2.0; public const int BuffFps=12;
    public static readonly Color Gold=Color.FromArgb(226,176,76), GoldL=Color.FromArgb(255,226,140), GoldD=Color.FromArgb(150,104,34), Brz=Color.FromArgb(50,27,10), Bg=Color.FromArgb(31,21,12);
    /// <summary>
    /// Thresholds are in descending order, so the first match in TierColor is the highest tier the
    /// cooldown reaches.
    /// </summary>
    static readonly (int,Color)[] Tiers={(150,Color.FromArgb(255,84,84)),(120,Color.FromArgb(255,154,48)),(90,Color.FromArgb(186,110,255)),(60,Color.FromArgb(72,160,255)),(30,Color.FromArgb(84,214,120))};
    /// <summary>
    /// Returns the first tier whose threshold is at most cd, so 100 skips 150 and 120 and takes the
    /// 90 entry. Anything under 30 is white.
    /// </summary>
    public static Color TierColor(double cd){foreach(var(c,col)in Tiers)if(cd>=c)return col;return Color.White;}
    /// <summary>
    /// A skill is an ultimate only when both hold: cd is at least UltCd, and its name is not in
    /// Rules.NoUlt.
    /// </summary>
    public static bool IsUlt(string n,double cd)=>cd>=UltCd&&!Rules.NoUlt.Contains(n);
    /// <summary>
    /// Maps a skill name to its embedded icon and a flag that says whether the icon is opaque.
    /// </summary>
    static readonly Dictionary<string,(Bitmap,bool)> _icons=new();
    /// <summary>
    /// _iconSize keeps 120 unless icons.json supplies a size. _stars holds the star count drawn for
    /// each skill name.
    /// </summary>
    static int _iconSize=120; static Dictionary<string,int> _stars=new();
    public static string AppIconB64="";
    public static string SibIconB64="";
    static readonly Dictionary<string,Bitmap> _pixel=new();
    public static bool PixelStyle=false;
    /// <summary>
    /// Each resource has its own try, and any failure is swallowed. A bad or missing file leaves
    /// the defaults and whatever entries were added before the error. Every decoded PNG is copied
    /// into a new Bitmap, so the stream can be disposed, because GDI+ needs the stream of a
    /// stream-built bitmap to stay open.
    /// </summary>
    static CellArt(){try{using var os=typeof(CellArt).Assembly.GetManifestResourceStream("icons.json")!;var j=System.Text.Json.Nodes.JsonNode.Parse(os)!;
        _iconSize=(int)j["size"]!;AppIconB64=(string)j["app_icon"]!;SibIconB64=(string)j["sib_icon"]!;foreach(var kv in j["stars"]!.AsObject())_stars[kv.Key]=(int)kv.Value!;
        foreach(var kv in j["icons"]!.AsObject()){using var ms=new System.IO.MemoryStream(Convert.FromBase64String((string)kv.Value!["png"]!));using var bm=new Bitmap(ms);_icons[kv.Key]=(new Bitmap(bm),(bool)kv.Value!["opaque"]!);}
        }catch{}
        // This try is separate from the first one, so pixel icons still load when icons.json
        // fails.
        try{using var ps=typeof(CellArt).Assembly.GetManifestResourceStream("icons_pixel.json")!;var jp=System.Text.Json.Nodes.JsonNode.Parse(ps)!;
        foreach(var kv in jp["icons"]!.AsObject()){using var ms=new System.IO.MemoryStream(Convert.FromBase64String((string)kv.Value!));using var bm=new Bitmap(ms);_pixel[kv.Key]=new Bitmap(bm);}
        }catch{}}
    public static bool HasPixel(string n)=>_pixel.ContainsKey(n);
    /// <summary>
    /// Uses the same copy idiom as the constructor. The caller owns the returned bitmap.
    /// </summary>
    public static Bitmap FromB64(string b64){using var ms=new System.IO.MemoryStream(Convert.FromBase64String(b64));using var bm=new Bitmap(ms);return new Bitmap(bm);}
    /// <summary>
    /// Null results are cached too, so a failed load is not tried again for the same key.
    /// </summary>
    static readonly Dictionary<(string,string,int),(Bitmap,bool)?> _eff=new();
    /// <summary>
    /// Pixel art is used only when PixelStyle is on, the skill has no custom image, and a pixel
    /// icon exists. The second key part is then a fixed marker instead of the image path, so pixel
    /// and normal entries never share a key. The lock covers loading as well as lookup.
    /// </summary>
    static (Bitmap,bool)? Effect(SkillLook s,int size){bool pixel=PixelStyle&&s.Img==""&&_pixel.ContainsKey(s.N);var key=(s.N,pixel?"\x01pixel":s.Img,size);lock(_eff){if(_eff.TryGetValue(key,out var c))return c;(Bitmap,bool)? r=null;try{
        // Fits the file inside size×size and keeps its aspect ratio. For a 200×100 file at size
        // 40: sc0=min(0.2,0.4)=0.2, giving 40×20, which is centred at (0,10) on a transparent
        // square.
        if(s.Img!=""&&System.IO.File.Exists(s.Img)){using var full=new Bitmap(s.Img);var sc0=Math.Min((double)size/full.Width,(double)size/full.Height);int ew=Math.Max(1,(int)(full.Width*sc0)),eh=Math.Max(1,(int)(full.Height*sc0));
            using var copy=new Bitmap(full);using var src=Pix.Resize(copy,ew,eh,false);var full2=Pix.New(size,size);using(var g=Graphics.FromImage(full2))g.DrawImage(src,(size-ew)/2,(size-eh)/2,ew,eh);
            // The icon is flagged opaque only if every pixel of the resized image has alpha 255.
            // The transparent padding of full2 is not checked.
            bool allA=true;Pix.Each(src,(ref byte b,ref byte gg,ref byte rr,ref byte a)=>{if(a!=255)allA=false;});
            r=(full2,allA);}
        else if(pixel)r=(Pix.Resize(_pixel[s.N],size,size),false);
        else if(s.Img==""&&_icons.TryGetValue(s.N,out var e))r=(Pix.Resize(e.Item1,size,size),e.Item2);
    }catch{r=null;}_eff[key]=r;return r;}}
    /// <summary>
    /// Asks for the icon at _iconSize, so it shares cache entries with any Render at that size.
    /// </summary>
    public static Bitmap? EffectRaw(SkillLook s){var e=Effect(s,_iconSize);return e?.Item1;}
    /// <summary>
    /// Draws at 3× with K=3 as the stroke scale, and passes the final size so that Effect is cached
    /// per displayed size. The caller owns the result. A cdstep of -1 means greyed out with no
    /// sweep.
    /// </summary>
    public static Bitmap Render(SkillLook s,int size,bool ready,bool pressed=false,int dp=0,int cdstep=-1){using var big=RenderRaw(s,size*3,ready,pressed,3,dp,cdstep,size);var small=Pix.Resize(big,size,size);Pix.Unsharp(small,0.7,70,1);return small;}
    /// <summary>
    /// S is the working size, K the line-width scale, and small the final size that is used only as
    /// the icon cache key.
    /// </summary>
    static Bitmap RenderRaw(SkillLook s,int S,bool ready,bool pressed,int K,int dp,int cdstep,int small){
        var tc=TierColor(s.Cd);var img=Pix.New(S,S,Color.FromArgb(18,18,22));
        // The row colour fades linearly from the full skill colour at the top to 45% at the bottom
        // (t goes from 1.0 to 0.45).
        using(var g=Pix.G(img)){for(int y=0;y<S;y++){double t=1.0-0.55*y/S;using var p=new Pen(Color.FromArgb((int)(s.C.R*t),(int)(s.C.G*t),(int)(s.C.B*t)));g.DrawLine(p,0,y,S,y);}}
        var eff=Effect(s,small);
        if(eff!=null){var(ic,opq)=eff.Value;using var ch=Pix.Resize(ic,S,S,true);
            // Opaque icons are combined with Pix.Screen. Icons with transparency are alpha-drawn
            // over the gradient.
            if(opq)Pix.Screen(img,ch);
            else{using var g2=Graphics.FromImage(img);g2.DrawImage(ch,0,0,S,S);}}
        using(var g=Pix.G(img,true)){
            // Stars run right to left from x=0.88S, spaced 2.25 star radii apart. Each has 10
            // vertices 36° apart, starting straight up and alternating between the full radius and
            // 0.45 of it.
            if(_stars.TryGetValue(s.N,out var nst)){var st=S*0.075;for(int i=0;i<nst;i++){double cx=S*0.88-i*st*2.25,cy=S*0.13;var pts=new PointF[10];for(int k=0;k<10;k++){double ang=(-90+k*36)*Math.PI/180,rr=k%2==0?st:st*0.45;pts[k]=new((float)(cx+rr*Math.Cos(ang)),(float)(cy+rr*Math.Sin(ang)));}
                    using var fb=new SolidBrush(Color.FromArgb(255,220,90));using var so=new Pen(Color.FromArgb(70,35,5),Math.Max(1,K)){LineJoin=LineJoin.Round};g.FillPolygon(fb,pts);g.DrawPolygon(so,pts);}}
            // The letter is drawn only when there is no icon: s.G if set, else the first character
            // of the name, else "?".
            if(eff==null){var let=s.G!=""?s.G:(s.N.Length>0?s.N.Substring(0,1):"?");Pix.Outlined(g,S/2.0,S*0.42,let,S*0.44,Color.FromArgb(252,246,232),Color.FromArgb(30,16,8),K,null,FontStyle.Bold);}
        }
        // dark is the 0.28 Pix.Scale copy that fills the disc during cooldown.
        if(!ready){var dark=Pix.Scale(img,0.28);
            if(cdstep<0){img.Dispose();img=dark;}   // 기본: 처음부터 회색톤
            else{ // CD 중에만 동그라미채움
            // Gives the cooldown progress fraction. cdstep 12 gives 12/48 = 0.25, and values past
            // CdSteps clamp to 1.
            double frac=Math.Clamp(cdstep/(double)CdSteps,0,1);
            // The 0.8 copy becomes the base, and the sweep of dark is drawn over it. At frac 0
            // only this base shows.
            var outer=Pix.Scale(img,0.8);img.Dispose();
            if(frac>0){using var g=Graphics.FromImage(outer);
                // When frac is nearly 1, all of dark is drawn with no pie clip.
                if(frac>=0.999)g.DrawImage(dark,0,0,S,S);
                else{using var path=new GraphicsPath();float start=(float)(-90+360*(1-frac));path.AddPie(S/2f-S,S/2f-S,2*S,2*S,start,270-start);g.SetClip(path);g.DrawImage(dark,0,0,S,S);}}
            dark.Dispose();img=outer;}
        }
        using(var g=Pix.G(img)){
            // The bottom 40% gets a dark ramp whose alpha rises from 0 to about 225 on a 0.8 power
            // curve, to back the name label.
            int rows=(int)(S*0.4);for(int y=0;y<rows;y++){double a=225*Math.Pow((double)y/rows,0.8);using var p=new Pen(Color.FromArgb((int)a,6,4,3));g.DrawLine(p,0,S-rows+y,S,S-rows+y);}
        }
        // The font shrinks by K per step until the name fits in 76% of the width, or it stops at
        // 0.11S.
        using(var g=Pix.G(img,true)){double fs=S*0.19;while(fs>S*0.11&&Pix.TextLen(s.N,fs,null,FontStyle.Bold)>S*0.76)fs-=K;Pix.Outlined(g,S/2.0,S-S*0.17,s.N,fs,ready?Color.White:Color.FromArgb(190,190,190),Color.FromArgb(8,6,4),Math.Max(1,(int)(K*0.9)),null,FontStyle.Bold);}
        bool ult=IsUlt(s.N,s.Cd);
        // The frame's band width comes back as the corner radius used to clip the button.
        int radius=MetalFrame(img,K,ult,tc,ready);
        if(s.Hk!="")KeyTab(img,K,s.Hk,ready);
        if(ult)DrawDragon(img,K,dp,ready);
        var res=Pix.New(S,S,Bg);
        // Clipping to the rounded rectangle lets the corners show Bg.
        using(var g=Graphics.FromImage(res)){using var p=Pix.RR(0,0,S,S,radius);g.SetClip(p);g.DrawImage(img,0,0,S,S);}
        img.Dispose();
        // When pressed, the 0.72 scaled copy is drawn shifted right and down by off = max(2K,
        // S/24) on Bg, and its far edges are cropped.
        if(pressed){using var sm=Pix.Scale(res,0.72);var sh=Pix.New(S,S,Bg);int off=Math.Max(2*K,S/24);using var gg=Graphics.FromImage(sh);gg.DrawImage(sm,new Rectangle(off,off,S-off,S-off),0,0,S-off,S-off,GraphicsUnit.Pixel);res.Dispose();res=sh;}
        return res;
    }
    static Color Dim(Color c,double k)=>Color.FromArgb(c.A,(int)(c.R*k),(int)(c.G*k),(int)(c.B*k));
    /// <summary>
    /// Draws `steps` nested rounded rings. Their stroke width shrinks from band, and their colour
    /// blends from the outer shades to the middle tone. Light arcs and lines on the top and left
    /// give a bevel. Ultimates use the gold palette, and a button that is not ready is dimmed to
    /// 70%.
    /// </summary>
    static int MetalFrame(Bitmap img,int K,bool ult,Color tc,bool ready){int S=img.Width;
        int band=Math.Max(3*K,S/10),steps=Math.Max(2*K,(int)(S*0.065));
        Color cS,cM,cD;if(ult){cS=Color.FromArgb(255,236,160);cM=Color.FromArgb(214,170,70);cD=Color.FromArgb(120,82,24);}
        else{cS=Color.FromArgb(236,238,242);cM=Color.FromArgb(150,154,162);cD=Color.FromArgb(70,72,80);}
        double rdim=ready?1.0:0.7;
        using(var g=Pix.G(img,true)){
        for(int i=0;i<steps;i++){double t=(double)i/Math.Max(1,steps-1);Color mixc(Color a,Color b)=>Color.FromArgb((int)(a.R*(1-t)+b.R*t),(int)(a.G*(1-t)+b.G*t),(int)(a.B*(1-t)+b.B*t));
            Color light=Dim(mixc(cS,cM),rdim),dark=Dim(mixc(cD,cM),rdim);
            int W=Math.Max(1,band-i);Pix.StrokeRR(g,i,i,S-1-i,S-1-i,W,dark);
            using var pen=new Pen(light,1);g.DrawArc(pen,i+0.5f,i+0.5f,2*W,2*W,180f,90f);
            g.DrawLine(pen,i+W,i+0.5f,S-1-i-W,i+0.5f);g.DrawLine(pen,i+0.5f,i+W,i+0.5f,S-1-i-W);}
        // A near-black rim goes at the outer edge, then a tier-colour ring just inside the bevel.
        Pix.StrokeRR(g,0,0,S-1,S-1,band,Color.FromArgb(14,14,18),Math.Max(1,K));
        Pix.StrokeRR(g,steps,steps,S-1-steps,S-1-steps,Math.Max(1,band-steps),Dim(tc,rdim),Math.Max(1,(int)(K*1.2)));
        return band;}
    }
    static void KeyTab(Bitmap img,int K,string hk,bool ready){int S=img.Width;
        // Starts at 0.2S for keys of up to two characters, else 0.16S, and shrinks by K until the
        // key fits in 0.6S or the size reaches 0.1S.
        double fs=S*(hk.Length<=2?0.2:0.16);while(fs>S*0.1&&Pix.TextLen(hk,fs,null,FontStyle.Bold)>S*0.6)fs-=K;
        // The tab is 0.25S tall and at least as wide, widening to the text plus 0.1S. It sits 4.5%
        // in from the top-left.
        double tw=Pix.TextLen(hk,fs,null,FontStyle.Bold);var tabH=(int)(S*0.25);int w=Math.Max(tabH,(int)(tw+S*0.1)),h=tabH;int x=(int)(S*0.045),y=x;
        using var g=Pix.G(img,true);Pix.FillRR(g,x,y,x+w,y+h,(int)(h*0.32),Color.FromArgb(225,92,94,102));
        Pix.StrokeRR(g,x,y,x+w,y+h,(int)(h*0.32),Color.FromArgb(205,208,214),Math.Max(1,K));
        Pix.Outlined(g,x+w/2.0,y+h/2.0+K*0.2,hk,fs,ready?Color.White:Color.FromArgb(205,205,205),Color.FromArgb(30,30,36),Math.Max(1,K),null,FontStyle.Bold);
    }
    // ---------- overlays ----------
    static readonly Dictionary<(int,double,double),(double,double)[]> _per=new();
    /// <summary>
    /// Returns n points spaced evenly by arc length, clockwise around a rounded rectangle inset by
    /// m with corner radius r. The walk starts at the top edge just after the top-left corner.
    /// Results are cached per (S, m, r).
    /// </summary>
    public static (double,double)[] Perimeter(int S,double m,double r,int n=480){var k=(S,m,r);lock(_per){if(_per.TryGetValue(k,out var c))return c;
        double x0=m,y0=m,x1=S-1-m,y1=S-1-m;
        // For an 'L' entry the four numbers are two endpoints. For an 'A' entry they are the arc
        // centre and its start angle; each arc sweeps 90° and the last field is unused.
        var segs=new (char t,double ax,double ay,double bx,double by)[]{('L',x0+r,y0,x1-r,y0),('A',x1-r,y0+r,-90,0),('L',x1,y0+r,x1,y1-r),('A',x1-r,y1-r,0,0),
            ('L',x1-r,y1,x0+r,y1),('A',x0+r,y1-r,90,0),('L',x0,y1-r,x0,y0+r),('A',x0+r,y0+r,180,0)};
        var lens=segs.Select(gs=>gs.t=='L'?Math.Sqrt((gs.bx-gs.ax)*(gs.bx-gs.ax)+(gs.by-gs.ay)*(gs.by-gs.ay)):Math.PI*r/2).ToArray();
        double total=lens.Sum();var pts=new (double,double)[n];
        // Subtracts whole segment lengths from d until it falls inside one segment, then
        // interpolates within it. tt is guarded against zero-length segments.
        for(int i=0;i<n;i++){double d=i/(double)n*total;for(int k2=0;k2<segs.Length;k2++){var gs=segs[k2];if(d<=lens[k2]){double tt=lens[k2]>0?d/lens[k2]:0;
            if(gs.t=='L')pts[i]=(gs.ax+(gs.bx-gs.ax)*tt,gs.ay+(gs.by-gs.ay)*tt);
            else{double ang=(gs.bx+90*tt)*Math.PI/180;pts[i]=(gs.ax+r*Math.Cos(ang),gs.ay+r*Math.Sin(ang));}break;}d-=lens[k2];}}
        _per[k]=pts;return pts;}}
    /// <summary>
    /// Returns n+1 points winding `turns` times from angle rot in direction sgn. The radius shrinks
    /// linearly to 18% of r.
    /// </summary>
    static PointF[] Spiral(double cx,double cy,double r,double rot,double sgn,double turns,int n){var pts=new PointF[n+1];for(int i=0;i<=n;i++){double t=i/(double)n,ang=rot+sgn*t*turns*2*Math.PI,rr=r*(1-0.82*t);pts[i]=new((float)(cx+rr*Math.Cos(ang)),(float)(cy+rr*Math.Sin(ang)));}return pts;}
    static void Ellipse(Graphics g,double x,double y,double r,Color c){using var b=new SolidBrush(c);g.FillEllipse(b,(float)(x-r),(float)(y-r),(float)(2*r),(float)(2*r));}
    /// <summary>
    /// Draws a double gold border, four mirrored corner spirals, a fading comet that runs around
    /// the perimeter at `phase`, and a badge at top centre. Everything is dimmed to 45% when the
    /// button is not ready.
    /// </summary>
    static void DrawDragon(Bitmap img,int K,int phase,bool ready){int S=img.Width;var per=Perimeter(S,S*0.03,S*0.14);int N=per.Length;
        double ld=ready?1.0:0.45;int bd=Math.Max(3*K,S/14);
        using var g=Pix.G(img,true);
        Pix.StrokeRR(g,K,K,S-1-K,S-1-K,bd,Dim(GoldL,ld),(int)(1.6*K));
        Pix.StrokeRR(g,3*K,3*K,S-1-3*K,S-1-3*K,Math.Max(1,bd-2*K),Dim(GoldD,ld),(int)(1.2*K));
        double pmg=S*0.085,basem=S*0.075;
        foreach(var(cx,cy,rot,sgn)in new[]{(pmg,pmg,3.14159,-1.0),(S-pmg,pmg,0,1.0),(pmg,S-pmg,3.14159,1.0),(S-pmg,S-pmg,0,-1.0)}){
            var pts=Spiral(cx,cy,basem,rot,sgn,1.35,30);
            using(var p1=new Pen(Color.FromArgb(40,20,6),(float)(K*2.6)){LineJoin=LineJoin.Round,StartCap=LineCap.Round,EndCap=LineCap.Round})g.DrawLines(p1,pts);
            using(var p2=new Pen(Dim(GoldL,ld),(int)(K*1.5)){LineJoin=LineJoin.Round})g.DrawLines(p2,pts);}
        // The head moves one lap per DragonSteps phases: with N=480, phase 9 gives 9/36·480 = 120.
        // The trail is 16% of the points (76), shrinking and fading behind the head. The double
        // modulo keeps negative indices in range.
        int head=(int)(phase/(double)DragonSteps*N)%N;int trail=(int)(N*0.16);
        for(int tt=0;tt<trail;tt++){var p=per[((head-tt)%N+N)%N];double f=tt/(double)trail;Ellipse(g,p.Item1,p.Item2,K*(2.6-1.7*f),Color.FromArgb((int)(255*Math.Pow(1-f,1.4)*ld),255,(int)(246-40*f),(int)(200-90*f)));}
        int sz=(int)(S*0.2),ox=(S-sz)/2,oy=(int)(K*0.6);
        Pix.FillRR(g,ox,oy,ox+sz,oy+sz,(int)(sz*0.2),Color.FromArgb(235,34,14,6));
        Pix.StrokeRR(g,ox,oy,ox+sz,oy+sz,(int)(sz*0.2),Dim(Gold,ld),(int)(K*1.2));
        Pix.Outlined(g,ox+sz/2.0,oy+sz/2.0+K*0.4,"龍",sz*0.8,Dim(GoldL,ld),Color.Empty,0,null,FontStyle.Bold);
    }
    /// <summary>
    /// Draws on a fresh 3× copy and returns a new bitmap at the original size. img is left
    /// unchanged.
    /// </summary>
    public static Bitmap ReadyGlow(Bitmap img,int step,Color tc){
        int S=img.Width,B=S*3;
        using var big=Pix.Resize(img,B,B);var per=Perimeter(B,B*0.03,B*0.14);int N=per.Length;
        // t runs from 0 to 1 over the steps. The envelope stays at 1 until 0.75, then falls
        // linearly to 0, so step 31 is invisible.
        double t=step/(double)(GlowSteps-1);double env=t<0.75?1.0:Math.Max(0,(1-t)/0.25);
        // head covers 2N points over the animation, which is two laps. Each comet is 28% of the
        // perimeter long.
        int head=(int)(t*GlowLaps*N);int L=(int)(N*0.28);
        Color cc=Color.FromArgb(Math.Min(255,tc.R+60),Math.Min(255,tc.G+60),Math.Min(255,tc.B+60));
        using(var g=Pix.G(big,true)){
            // Draws two comets half a lap apart. The loop goes from tail to head, so the brightest
            // dots land on top. Alpha follows f^1.6, the radius grows from 2.4 to 9.6, and the
            // colour whitens by f³.
            foreach(int off in new[]{0,N/2}){int h0=(head+off)%N;for(int tt=L;tt>=0;tt--){var p=per[((h0-tt)%N+N)%N];double f=1-tt/(double)L;int al=(int)(255*Math.Pow(f,1.6)*env);double rr=3*(0.8+2.4*f);double w=f*f*f;
                Ellipse(g,p.Item1,p.Item2,rr,Color.FromArgb(al,(int)(cc.R+(255-cc.R)*w),(int)(cc.G+(255-cc.G)*w),(int)(cc.B+(255-cc.B)*w)));}}
            // Adds a warm flash over the whole button that fades out during the first 12% of the
            // animation.
            if(t<0.12){double a=70*(1-t/0.12);using var f=new SolidBrush(Color.FromArgb((int)a,255,245,210));g.FillRectangle(f,0,0,B,B);}
        }
        return Pix.Resize(big,S,S);
    }
    public static readonly Dictionary<string,Color> GlowFill=new(){["blue"]=Color.FromArgb(10,50,200),["red"]=Color.FromArgb(220,40,10),["white"]=Color.FromArgb(225,232,245),["purple"]=Color.FromArgb(120,30,200),["orange"]=Color.FromArgb(230,110,10),["jade"]=Color.FromArgb(20,170,140)};
    static readonly Dictionary<string,int> GlowA=new(){["blue"]=70,["red"]=75,["white"]=55,["purple"]=70,["orange"]=65,["jade"]=55};
    static readonly Dictionary<string,Color> StarLine=new(){["blue"]=Color.FromArgb(210,235,255),["red"]=Color.FromArgb(255,225,150),["white"]=Color.White,["purple"]=Color.FromArgb(235,210,255),["orange"]=Color.FromArgb(255,230,190),["jade"]=Color.FromArgb(200,255,235)};
    static readonly Dictionary<string,Color> StarDot=new(){["blue"]=Color.FromArgb(235,245,255),["red"]=Color.FromArgb(255,240,200),["white"]=Color.White,["purple"]=Color.FromArgb(245,230,255),["orange"]=Color.FromArgb(255,240,210),["jade"]=Color.FromArgb(225,255,245)};
    /// <summary>
    /// Draws three layers at 3×: a pulsing tinted fill, coloured rings stepping inward from the
    /// edge, and cross-shaped sparkles moving around the perimeter. Jade adds inner ellipses and a
    /// sweeping band. Red pulses twice per cycle, uses deeper rings and has eight sparkles.
    /// </summary>
    public static Bitmap BuffShimmer(Bitmap img,int step,string col){
        int S=img.Width,B=S*3;
        using var big=Pix.Resize(img,B,B);
        // Dividing by BuffSteps rather than BuffSteps-1 makes the step after the last one land on
        // the same phase as step 0, so the loop is seamless.
        double t=step/(double)BuffSteps;
        // env swings between 0.3 and 1.0 once per cycle, or between 0.4 and 1.0 twice per cycle
        // for red.
        double env=0.65+0.35*Math.Sin(t*2*Math.PI);if(col=="red")env=0.7+0.3*Math.Sin(t*4*Math.PI);
        int depth=Math.Max(4,B/(col=="red"?5:7));int thick=Math.Max(9,B/10);int core=Math.Max(2,(int)(depth*0.3));
        var tin=Pix.New(B,B);
        using(var g=Pix.G(tin,true)){
            // The first `core` rings are fully opaque. Beyond them, f falls from 1 toward 0 at
            // depth, and alpha is env·f^1.2.
            for(int i=0;i<depth;i++){double f=i<core?1.0:1-(i-core)/(double)(depth-core);int br=(int)(255*(i<core?1.0:(env*Math.Pow(f,1.2))));
                Color C;switch(col){case "red":C=i<core?Color.FromArgb(255,(int)(40+60*env),(int)(10+20*env)):Color.FromArgb(255,(int)(110+110*f),(int)(40+80*f));break;
                    case "blue":C=i<core?Color.FromArgb((int)(10+30*env),(int)(50+70*env),(int)(200+55*env)):Color.FromArgb((int)(20+60*f),(int)(80+90*f),255);break;
                    case "white":C=i<core?Color.FromArgb((int)(190+65*env),(int)(200+55*env),(int)(215+40*env)):Color.FromArgb((int)(200+55*f),(int)(210+45*f),(int)(230+25*f));break;
                    case "orange":C=i<core?Color.FromArgb(255,(int)(120+60*env),(int)(20+30*env)):Color.FromArgb(255,(int)(150+80*f),(int)(60+90*f));break;
                    case "jade":C=i<core?Color.FromArgb((int)(40+60*env),(int)(200+55*env),(int)(170+60*env)):Color.FromArgb((int)(90+100*f),255,(int)(210+45*f));break;
                    case "purple":C=i<core?Color.FromArgb((int)(140+60*env),(int)(30+40*env),(int)(190+65*env)):Color.FromArgb((int)(170+60*f),(int)(90+90*f),255);break;
                    // Any unlisted colour name gets a gold palette.
                    default:C=i<core?Color.FromArgb(255,(int)(200+50*env),(int)(60+120*env)):Color.FromArgb(255,230,(int)(120+100*f));break;}
                Pix.StrokeRR(g,i,i,B-1-i,B-1-i,Math.Max(1,thick-i),Color.FromArgb(Math.Clamp(br,0,255),C));}
        }
        using(var g=Graphics.FromImage(big)){
            // Unknown colour names fall back to gold at alpha 45.
            var glowFill=GlowFill.GetValueOrDefault(col,Color.FromArgb(255,220,90));
            var glowA=GlowA.GetValueOrDefault(col,45);
            using(var sb=new SolidBrush(Color.FromArgb((int)(glowA*env),glowFill)))g.FillRectangle(sb,0,0,B,B);}
        var per=Perimeter(B,B*0.035,B*0.12);int N=per.Length;
        int ns=(col=="red")?8:4;
        // Sparkle i sits at fraction t+i/ns of the perimeter, so the sparkles stay evenly spaced
        // and together make one lap per cycle.
        using(var g=Pix.G(tin,true)){for(int i=0;i<ns;i++){var p=per[(int)((t+i/(double)ns)*N)%N];
            // Each sparkle's size and alpha oscillate twice per cycle, and each is offset in phase
            // by 0.37 from the last.
            double osc=0.5+0.5*Math.Sin((t*2+i*0.37)*2*Math.PI);double len=B*(0.08+0.07*osc);int a=(int)(255*(0.5+0.5*osc));
            var lc=StarLine.GetValueOrDefault(col,Color.FromArgb(255,250,210));
            var dc=StarDot.GetValueOrDefault(col,Color.FromArgb(255,255,235));
            using var cp=new Pen(Color.FromArgb(a,lc),3);
            g.DrawLine(cp,(float)(p.Item1-len),(float)p.Item2,(float)(p.Item1+len),(float)p.Item2);g.DrawLine(cp,(float)p.Item1,(float)(p.Item2-len),(float)p.Item1,(float)(p.Item2+len));
            Ellipse(g,p.Item1,p.Item2,3*(1.2+osc),Color.FromArgb(a,dc));}
            if(col=="jade"){int ins=(int)(B*0.14);using var je=new Pen(Color.FromArgb((int)(70+80*env),170,255,225),6);g.DrawEllipse(je,ins,ins,B-2*ins,B-2*ins);
                using var jp=new Pen(Color.FromArgb((int)(40+50*env),120,240,200),3);g.DrawEllipse(jp,ins+12,ins+12,B-2*ins-24,B-2*ins-24);
                // The band's left x moves with t across the button, starting well to the left of
                // it.
                int sx=(int)((t*1.6-0.3)*B*2)-B;using var sb=new SolidBrush(Color.FromArgb(60,220,255,240));g.FillPolygon(sb,new[]{new Point(sx,B),new Point(sx+B/5,B),new Point(sx+B+B/5,0),new Point(sx+B,0)});}
        }
        // The rings and sparkles go on top of the tinted copy.
        using(var g=Graphics.FromImage(big))g.DrawImage(tin,0,0,B,B);
        tin.Dispose();return Pix.Resize(big,S,S);
    }
    /// <summary>
    /// Returns null for empty text. hi is the font size at 3×, and it shrinks by 3 (one final
    /// pixel) until the text plus its margin fits 3·maxw or it reaches 27.
    /// </summary>
    public static Bitmap? CountText(string t,int fs,Color col,int? maxw){
        if(t=="")return null;
        int hi=(int)(fs*1.25*3);
        while(maxw!=null&&hi>27&&Pix.TextLen(t,hi,null,FontStyle.Bold)+hi*0.26>maxw.Value*3)hi-=3;
        int so=Math.Max(2,(int)(hi*0.12));
        // The outline thickness is padded on every side so the stroke is not cut off.
        int w=(int)Pix.TextLen(t,hi,null,FontStyle.Bold)+so*2+12,h=(int)(hi*1.25)+so*2;
        using var img=Pix.New(w,h);
        using(var g=Pix.G(img,true))Pix.Outlined(g,w/2.0,h/2.0,t,hi,col,Color.FromArgb(8,6,4),so,null,FontStyle.Bold);
        var small=Pix.Resize(img,Math.Max(1,w/3),Math.Max(1,h/3));Pix.Unsharp(small,0.6,60,1);
        return small;
    }
    /// <summary>
    /// Builds a w×h panel: a mottled rim of width t with a light top-left and dark bottom-right
    /// bevel, drawn at 2×; an inner inlay with a top-to-bottom gradient textured by a second
    /// mottle; and corners rounded to radius r.
    /// </summary>
    public static Bitmap Carved(int w,int h,int t,Color top,Color bot,Color baseC,int r,int seed=7){
        const int SS=2;var mot=Pix.Mottle(w,h,0.7,seed);
        using var lo=Pix.New(w,h);
        // mottle between a darker and a lighter shade of the base hue, so every face keeps the same hue
        var fc=Pix.Sc(baseC,0.72);var bc=Pix.Sc(baseC,1.2);
        for(int y=0;y<h;y++)for(int x=0;x<w;x++){double m=mot[y,x]/255.0;lo.SetPixel(x,y,Color.FromArgb(
            (int)(fc.R+(bc.R-fc.R)*m),(int)(fc.G+(bc.G-fc.G)*m),(int)(fc.B+(bc.B-fc.B)*m)));}
        using var slo=Pix.New(w*SS,h*SS);
        using(var g=Pix.G(slo,true)){
            // Clips to the rim ring only, so the 2× layer leaves the inner area empty apart from
            // the outline strokes.
            using(var lc=new Region(new Rectangle(0,0,w*SS,h*SS))){lc.Exclude(new Rectangle(t*SS,t*SS,(w-2*t)*SS,(h-2*t)*SS));g.SetClip(lc,CombineMode.Replace);}
            g.InterpolationMode=InterpolationMode.Bilinear;g.DrawImage(lo,0,0,w*SS,h*SS);
            // The top-left trapezoid is lightened at alpha 175, and the bottom-right one is
            // darkened at alpha 200.
            using(var b1=new SolidBrush(Pix.A(Pix.Sc(baseC,1.6,20),175)))g.FillPolygon(b1,new[]{new Point(0,0),new Point(w*SS,0),new Point((w-t)*SS,t*SS),new Point(t*SS,t*SS),new Point(t*SS,(h-t)*SS),new Point(0,h*SS)});
            using(var b2=new SolidBrush(Pix.A(Pix.Sc(baseC,0.38),200)))g.FillPolygon(b2,new[]{new Point(w*SS,h*SS),new Point(0,h*SS),new Point(t*SS,(h-t)*SS),new Point((w-t)*SS,(h-t)*SS),new Point((w-t)*SS,t*SS),new Point(w*SS,0)});
            g.ResetClip();
            int sw=Math.Max(1,(int)Math.Round(1.3*SS));
            using(var p1=new Pen(Color.FromArgb(36,18,6),sw/2+1))g.DrawRectangle(p1,t*SS-sw/2,t*SS-sw/2,w*SS-1-2*t*SS+sw,h*SS-1-2*t*SS+sw);
            using(var p2=new Pen(Color.FromArgb(28,14,4),sw))g.DrawRectangle(p2,sw/2f,sw/2f,w*SS-sw,h*SS-sw);}
        // overlay at full res so the inlay shows its own material, not cloned from the art
        var img=Pix.New(w,h);
        using(var g=Pix.G(img,true)){
            if(w>2*t&&h>2*t){int ow=w-2*t,oh=h-2*t;var omot=Pix.Mottle(ow,oh,0.5,seed+1);
                using var over=Pix.New(ow,oh);
                for(int y=0;y<oh;y++){double f=y/(double)Math.Max(1,oh-1);int or=(int)(top.R+(bot.R-top.R)*f),og=(int)(top.G+(bot.G-top.G)*f),ob=(int)(top.B+(bot.B-top.B)*f);
                    // ov is an overlay blend of the gradient channel with the mottle, mixed in at
                    // 35%. For cc=200 and gv=128, ov = 255-2·55·127/255 ≈ 200, so a mid-grey
                    // mottle leaves the colour almost unchanged.
                    for(int x=0;x<ow;x++){double gv=omot[y,x];int ov(int cc)=> cc>=128?(int)(255-2*(255-cc)*(255-gv)/255.0):(int)(2*cc*gv/255.0);over.SetPixel(x,y,Color.FromArgb((int)(or*0.65+ov(or)*0.35),(int)(og*0.65+ov(og)*0.35),(int)(ob*0.65+ov(ob)*0.35)));}}
                g.DrawImageUnscaled(over,t,t);}
            // The rim layer is drawn after the inlay so its outlines cover the inlay's edges.
            g.DrawImage(slo,0,0,w,h);}  // 그림판은 SSAA(부드러운 모서리)
        // round the outer corners so the embossed rim keeps its rounding
        if(r>0){using var mask=Pix.New(w*3,h*3);using(var gm=Pix.G(mask,true))Pix.FillRR(gm,0,0,w*3-1,h*3-1,r*3,Color.White);
            using var msk=Pix.Resize(mask,w,h);for(int y=0;y<h;y++)for(int x=0;x<w;x++)img.SetPixel(x,y,Color.FromArgb(img.GetPixel(x,y).A*msk.GetPixel(x,y).A/255,img.GetPixel(x,y)));}
        return img;
    }
}
