/*
 * Holds the joint angles and offsets of a posed figure with a tool, and blends two poses by linear
 * interpolation.
 */
namespace Lorrolix.Shell;

public sealed class CavePose
{
    public double Lean=0,Head=0,BackArm=-10,BackElbow=20,FrontArm=12,FrontElbow=25,BackLeg=-6,BackKnee=-4,FrontLeg=6,FrontKnee=-4,HipDrop=0,Rise=0,ToolAngle=0;
    public CaveTool Tool;
    public bool ToolInBackHand;
    public CavePose Clone()=>(CavePose)MemberwiseClone();
    public static CavePose Lerp(CavePose a,CavePose b,double t)
    {
        // t is not clamped, so values outside 0 to 1 extrapolate. For example, Lean 0 to 8 at
        // t=0.25 gives 2.
        double L(double x,double y)=>x+((y-x)*t);
        // Fields that are not interpolated, such as Tool and ToolInBackHand, switch from a to b at
        // t=0.5.
        var r=(t<.5?a:b).Clone();
        r.Lean=L(a.Lean,b.Lean);
        r.Head=L(a.Head,b.Head);
        r.HipDrop=L(a.HipDrop,b.HipDrop);
        r.Rise=L(a.Rise,b.Rise);
        r.BackArm=L(a.BackArm,b.BackArm);
        r.BackElbow=L(a.BackElbow,b.BackElbow);
        r.FrontArm=L(a.FrontArm,b.FrontArm);
        r.FrontElbow=L(a.FrontElbow,b.FrontElbow);
        r.BackLeg=L(a.BackLeg,b.BackLeg);
        r.BackKnee=L(a.BackKnee,b.BackKnee);
        r.FrontLeg=L(a.FrontLeg,b.FrontLeg);
        r.FrontKnee=L(a.FrontKnee,b.FrontKnee);
        r.ToolAngle=L(a.ToolAngle,b.ToolAngle);
        return r;
    }
}
