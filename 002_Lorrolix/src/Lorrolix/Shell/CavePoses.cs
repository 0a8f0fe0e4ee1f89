using System.Windows;
using System.Windows.Media;

namespace Lorrolix.Shell;

/// <summary>Poses and motions given as joint angles instead of hand-laid coordinates.</summary>
public static class CavePoses
{
	/// <summary>
	/// Angles are in degrees. Arms and legs point straight down at 0 and swing toward the nose when
	/// positive. Negative knees fold the shin backward.
	/// </summary>
	public static CavePose Stand(CaveTool tool = CaveTool.Club) => new()
	{
		Tool = tool, BackArm = -8, BackElbow = 12, FrontArm = 18, FrontElbow = 70,
		ToolAngle = 95, BackLeg = -7, BackKnee = -3, FrontLeg = 7, FrontKnee = -3,
	};

	public static CavePose[] Run(CaveTool tool, double toolAngle = 100)
	{
		// Four frames of one stride. Each arm swings against the leg on its side, and a negative
		// HipDrop lifts the hip.
		CavePose CP(double lean, double drop,
			double bl, double bk, double fl, double fk, double ba, double be, double fa, double fe) => new()
		{
			Tool = tool, ToolAngle = toolAngle, Lean = lean, HipDrop = drop, Head = -4,
			BackLeg = bl, BackKnee = bk, FrontLeg = fl, FrontKnee = fk,
			BackArm = ba, BackElbow = be, FrontArm = fa, FrontElbow = fe,
		};

		// Four steps of one stride.
		return new[]
		{
			CP(14, 1, -38, -30, 38, -8, 40, 50, -20, 80),
			CP(16, 4, -20, -75, 22, -26, 22, 60, -2, 75),
			CP(14, 0, 8, -95, -14, -12, -10, 70, 20, 70),
			CP(12, -3, 30, -40, -36, -48, -35, 55, 35, 65),
		};
	}

	/// <summary>
	/// Arms near ±180 point almost straight up, and Lean -4 tips the body back.
	/// </summary>
	public static CavePose Cheer() => new()
	{
		Tool = CaveTool.Club, ToolAngle = 10, Lean = -4, Head = -14,
		BackArm = -160, BackElbow = 15, FrontArm = 165, FrontElbow = -10,
		BackLeg = -14, BackKnee = -6, FrontLeg = 14, FrontKnee = -6,
	};

	public static CavePose CheerCrouch() => new()
	{
		Tool = CaveTool.Club, ToolAngle = 10, Lean = 10, HipDrop = 8, Head = 4,
		BackArm = -60, BackElbow = 40, FrontArm = 60, FrontElbow = 40,
		BackLeg = -30, BackKnee = -50, FrontLeg = 35, FrontKnee = -55,
	};

	/// <summary>
	/// HipDrop 17 lowers the hip to y = -26. The front shin ends at 70 - 75 = -5°, nearly upright,
	/// while the back shin at -110° points back along the ground.
	/// </summary>
	public static CavePose Kneel(double frontArm, double frontElbow, CaveTool tool = CaveTool.Stone) => new()
	{
		Tool = tool, Lean = 18, Head = 18, HipDrop = 17,
		BackLeg = -10, BackKnee = -100, FrontLeg = 70, FrontKnee = -75,
		BackArm = 40, BackElbow = 40, FrontArm = frontArm, FrontElbow = frontElbow,
	};

	/// <summary>
	/// Thighs near 90° lie forward, and the knees bring the shins back to about vertical, so the
	/// figure sits.
	/// </summary>
	public static CavePose Slump() => new()
	{
		Tool = CaveTool.None, Lean = 30, Head = 42, HipDrop = 20,
		BackLeg = 88, BackKnee = -86, FrontLeg = 92, FrontKnee = -92,
		BackArm = 40, BackElbow = 45, FrontArm = 48, FrontElbow = 40,
	};

	/// <summary>
	/// right only changes the forearm, so alternating true and false makes the wave. The club sits
	/// in the back hand to free the waving one.
	/// </summary>
	public static CavePose Wave(bool right) => new()
	{
		Tool = CaveTool.Club, ToolInBackHand = true, ToolAngle = -10, Head = -6,
		BackArm = -8, BackElbow = 10, FrontArm = 150, FrontElbow = right ? 30 : -15,
		BackLeg = -6, BackKnee = -3, FrontLeg = 8, FrontKnee = -3,
	};

	public static CavePose[] Carry()
	{
		// One stride: the forward leg comes through under the stone, and the
		// trailing leg briefly stands on its toe, so there is no dragging.
		CavePose SlabCarry(double bl, double bk, double fl, double fk, double drop) => new()
		{
			Tool = CaveTool.Slab, Lean = 4, Head = -10, HipDrop = drop,
			BackArm = 118, BackElbow = 48, FrontArm = 125, FrontElbow = 45,
			BackLeg = bl, BackKnee = bk, FrontLeg = fl, FrontKnee = fk,
		};

		return new[]
		{
			SlabCarry(-24, -10, 26, -6, 1),
			SlabCarry(-10, -45, 12, -10, 2),
			SlabCarry(14, -20, -16, -12, 0),
			SlabCarry(26, -8, -22, -30, 1),
		};
	}

	public static CavePose Look(bool up) => new()
	{
		// Farther upward, the hips tip back and the head comes up with them.
		// The spear is held out ahead, not carried on the shoulder.
		Tool = CaveTool.Spear, ToolInBackHand = true, ToolAngle = 193,
		Lean = up ? 2 : 5, Head = up ? -8 : 2,
		BackArm = -24, BackElbow = 9, FrontArm = up ? 98 : 92, FrontElbow = 108,
		BackLeg = -10, BackKnee = -3, FrontLeg = 12, FrontKnee = -3,
	};

	/// <summary>
	/// A slab ignores ToolAngle and always stays level.
	/// </summary>
	public static CavePose Read(bool pointing) => new()
	{
		// A slab held up and level, palm under it, head tipped in to look close.
		Tool = CaveTool.Slab, ToolInBackHand = true, Head = 14, Lean = 4,
		BackArm = 70, BackElbow = 60, FrontArm = pointing ? 80 : 20,
		FrontElbow = pointing ? 25 : 70, ToolAngle = 0,
		BackLeg = -6, BackKnee = -3, FrontLeg = 7, FrontKnee = -3,
	};

	/// <summary>A little painter at work; the stroke swings the brush arm.</summary>
	public static CavePose Paint(int stroke) => new()
	{
		Tool = CaveTool.Brush, Lean = 4, Head = -12,
		BackArm = 20, BackElbow = 40, FrontArm = 100 + stroke * 18, FrontElbow = 20 - stroke * 10,
		ToolAngle = -10,
		BackLeg = -10, BackKnee = -3, FrontLeg = 14, FrontKnee = -3,
	};

	/// <summary>
	/// The torch points at 120 + 40 + 0 = 160°, up and a little toward the nose.
	/// </summary>
	public static CavePose[] TorchWalk()
	{
		// One stride, as in the carry: the forward leg comes through and the
		// trailing one pivots on the toe instead of sliding.
		CavePose TorchStep(double bl, double bk, double fl, double fk, double drop) => new()
		{
			Tool = CaveTool.Torch, Lean = 4, Head = -4, HipDrop = drop,
			BackArm = -14, BackElbow = 20, FrontArm = 120, FrontElbow = 40,
			ToolAngle = 0, BackLeg = bl, BackKnee = bk, FrontLeg = fl, FrontKnee = fk,
		};

		return new[]
		{
			TorchStep(-24, -8, 24, -4, 1),
			TorchStep(-8, -40, 10, -8, 2),
			TorchStep(14, -18, -14, -10, 0),
			TorchStep(24, -6, -20, -28, 1),
		};
	}

	/// <summary>
	/// Run builds new poses on each call, so overwriting them here leaves other runs untouched.
	/// swing needs one entry per Run frame.
	/// </summary>
	public static CavePose[] Flee()
	{
		// The run, with the arms thrown wide.
		var poses = Run(CaveTool.None);
		var swing = new[]
		{
			(150.0, 20.0, 170.0, -10.0), (140.0, 30.0, 160.0, 0.0),
			(155.0, 10.0, 175.0, -20.0), (145.0, 25.0, 165.0, -5.0),
		};

		for (int i = 0; i < poses.Length; i++)
		{
			poses[i].BackArm = swing[i].Item1;
			poses[i].BackElbow = swing[i].Item2;
			poses[i].FrontArm = swing[i].Item3;
			poses[i].FrontElbow = swing[i].Item4;
			poses[i].Head = -14;
		}
		return poses;
	}

	public static CavePose[] Strike() => new[]
	{
		Kneel(150, 10, CaveTool.None),
		Kneel(70, 40, CaveTool.None),
		Kneel(110, 20, CaveTool.None),
	};

	/// <summary>Standing still, arms hanging and head dropped.</summary>
	public static CavePose Sad() => new()
	{
		Tool = CaveTool.None, Head = 30, Lean = 8,
		BackArm = 4, BackElbow = 6, FrontArm = 6, FrontElbow = 8,
		BackLeg = -5, BackKnee = -3, FrontLeg = 6, FrontKnee = -3,
	};

	/// <summary>
	/// With Throw and Follow, this makes a throw in three steps. FrontArm -120 points back and up.
	/// </summary>
	public static CavePose Windup() => new()
	{
		Tool = CaveTool.None, Head = -6, Lean = -10,
		BackArm = 20, BackElbow = 30, FrontArm = -120, FrontElbow = -30,
		BackLeg = -14, BackKnee = -6, FrontLeg = 18, FrontKnee = -4,
	};

	public static CavePose Throw() => new()
	{
		Tool = CaveTool.None, Head = -10, Lean = 16,
		BackArm = -30, BackElbow = 30, FrontArm = 140, FrontElbow = 10,
		BackLeg = -26, BackKnee = -10, FrontLeg = 20, FrontKnee = -8,
	};

	public static CavePose Follow() => new()
	{
		Tool = CaveTool.None, Head = 4, Lean = 22,
		BackArm = -20, BackElbow = 30, FrontArm = 60, FrontElbow = 20,
		BackLeg = -26, BackKnee = -20, FrontLeg = 16, FrontKnee = -10,
	};
}
