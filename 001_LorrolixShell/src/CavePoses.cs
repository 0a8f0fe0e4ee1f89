namespace Lorrolix.Shell
{
    /// <summary>
    /// Ready-made poses for the cave figure: body lean, hip drop, head tilt
    /// and the joint angles of arms and legs, in degrees.
    /// </summary>

    public static class CavePoses
    {
        /// <summary>Ready stance with the tool held out.</summary>
        public static CavePose Stand(CaveTool tool = CaveTool.Club) => new()
        {
            Tool = tool, BackArm = -8, BackElbow = 12, FrontArm = 18,
            FrontElbow = 70, ToolAngle = 95,
            BackLeg = -7, BackKnee = -3, FrontLeg = 7, FrontKnee = -3,
        };

        /// <summary>Walking forward in place — four frames for a looping run.</summary>
        public static CavePose[] Run(CaveTool tool, double toolAngle = 100d)
        {
            // Tool, tool angle and Head -4 are the same in every frame. The arguments run lean,
            // hip drop, back leg, back knee, front leg, front knee, back arm, back elbow, front
            // arm, front elbow.
            CavePose P(double lean, double drop, double bl, double bk, double fl, double fk,
                double ba, double be, double fa, double fe) => new()
                {
                    Tool = tool, ToolAngle = toolAngle, Lean = lean, HipDrop = drop,
                    Head = -4, BackLeg = bl, BackKnee = bk, FrontLeg = fl, FrontKnee = fk,
                    BackArm = ba, BackElbow = be, FrontArm = fa, FrontElbow = fe,
                };
            // The frames are listed in loop order. The back leg swings from -38 to 30 and the
            // front leg from 38 to -36, and then the loop returns to the first frame.
            return
            [
                P(14, 1, -38, -30, 38, -8, 40, 50, -20, 80),
                P(16, 4, -20, -75, 22, -26, 22, 60, -2, 75),
                P(14, 0, 8, -95, -14, -12, -10, 70, 20, 70),
                P(12, -3, 30, -40, -36, -48, -35, 55, 35, 65),
            ];
        }

        /// <summary>Arms up, club raised, head tipped back — celebration.</summary>
        public static CavePose Cheer() => new()
        {
            Tool = CaveTool.Club, ToolAngle = 10, Lean = -4, Head = -14,
            BackArm = -160, BackElbow = 15, FrontArm = 165, FrontElbow = -10,
            BackLeg = -14, BackKnee = -6, FrontLeg = 14, FrontKnee = -6,
        };

        /// <summary>Low crouch with the club held.</summary>
        public static CavePose CheerCrouch() => new()
        {
            Tool = CaveTool.Club, ToolAngle = 10, Lean = 10, HipDrop = 8, Head = 4,
            BackArm = -60, BackElbow = 40, FrontArm = 60, FrontElbow = 40,
            BackLeg = -30, BackKnee = -50, FrontLeg = 35, FrontKnee = -55,
        };

        /// <summary>Kneeling, with the front arm at <paramref name="frontArm"/>
        /// degrees and the elbow at <paramref name="frontElbow"/>.</summary>
        public static CavePose Kneel(double frontArm, double frontElbow, CaveTool tool = CaveTool.Stone) => new()
        {
            Tool = tool, Lean = 18, Head = 18, HipDrop = 17,
            BackLeg = -10, BackKnee = -100, FrontLeg = 70, FrontKnee = -75,
            BackArm = 40, BackElbow = 40, FrontArm = frontArm, FrontElbow = frontElbow,
        };

        /// <summary>Slumped forward without a tool — for inactivity.</summary>
        public static CavePose Slump() => new()
        {
            Tool = CaveTool.None, Lean = 30, Head = 42, HipDrop = 20,
            BackLeg = 88, BackKnee = -86, FrontLeg = 92, FrontKnee = -92,
            BackArm = 40, BackElbow = 45, FrontArm = 48, FrontElbow = 40,
        };

        /// <summary>Standing, club waving; <paramref name="right"/> selects
        /// the elbow bend of the wave.</summary>
        public static CavePose Wave(bool right) => new()
        {
            Tool = CaveTool.Club, ToolInBackHand = true,
            ToolAngle = -10,
            Head = -6, BackArm = -8, BackElbow = 10, FrontArm = 150,
            FrontElbow = right ? 30 : -15, BackLeg = -6, BackKnee = -3,
            FrontLeg = 8, FrontKnee = -3,
        };

        /// <summary>Running with the slab held high.</summary>
        public static CavePose[] Carry()
        {
            // This takes a different argument order from Run: back leg, back knee, front leg,
            // front knee, hip drop. The arms stay fixed high (118 and 125) to hold the slab.
            CavePose P(double bl, double bk, double fl, double fk, double drop) => new()
            {
                Tool = CaveTool.Slab, Lean = 4, Head = -10, HipDrop = drop,
                BackArm = 118, BackElbow = 48, FrontArm = 125, FrontElbow = 45,
                BackLeg = bl, BackKnee = bk, FrontLeg = fl, FrontKnee = fk,
            };
            // Hip drop goes 1, 2, 0, 1 across the four frames, which gives the body its bob.
            return
            [
                P(-24, -10, 26, -6, 1), P(-10, -45, 12, -10, 2),
                P(14, -20, -16, -12, 0), P(26, -8, -22, -30, 1),
            ];
        }

        /// <summary>Looking up or down with the spear in the back hand,
        /// body standing normally.</summary>
        public static CavePose Look(bool up) => new()
        {
            Tool = CaveTool.Spear, ToolInBackHand = true, ToolAngle = 193,
            Lean = up ? 2 : 5, Head = up ? -8 : 2,
            BackArm = -24, BackElbow = 9, FrontArm = up ? 98 : 92, FrontElbow = 108,
            BackLeg = -10, BackKnee = -3, FrontLeg = 12, FrontKnee = -3,
        };

        /// <summary>Reading a slab, optionally pointing at it — standing.</summary>
        public static CavePose Read(bool pointing) => new()
        {
            Tool = CaveTool.Slab, ToolInBackHand = true, Head = 14, Lean = 4,
            BackArm = 70, BackElbow = 60,
            FrontArm = pointing ? 80 : 20, FrontElbow = pointing ? 25 : 70,
            ToolAngle = 0,
            BackLeg = -6, BackKnee = -3, FrontLeg = 7, FrontKnee = -3,
        };

        /// <summary>Standing and painting — arm and elbow move in steps with the stroke.</summary>
        public static CavePose Paint(int stroke) => new()
        {
            Tool = CaveTool.Brush, Lean = 4, Head = -12, BackArm = 20, BackElbow = 40,
            FrontArm = 100 + stroke * 18, FrontElbow = 20 - stroke * 10, ToolAngle = -10,
            BackLeg = -10, BackKnee = -3, FrontLeg = 14, FrontKnee = -3,
        };

        /// <summary>Walking with a torch held high.</summary>
        public static CavePose[] TorchWalk()
        {
            // This uses the same argument order as Carry. Only the front arm is raised (120) for
            // the torch, and the back arm hangs at -14.
            CavePose P(double bl, double bk, double fl, double fk, double drop) => new()
            {
                Tool = CaveTool.Torch, Lean = 4, Head = -4, HipDrop = drop,
                ToolAngle = 0, BackArm = -14, BackElbow = 20, FrontArm = 120, FrontElbow = 40,
                BackLeg = bl, BackKnee = bk, FrontLeg = fl, FrontKnee = fk,
            };
            // These leg and hip values stay within a few degrees of Carry's, so both walks keep
            // the same stride rhythm.
            return
            [
                P(-24, -8, 24, -4, 1), P(-8, -40, 10, -8, 2),
                P(14, -18, -14, -10, 0), P(24, -6, -20, -28, 1),
            ];
        }

        /// <summary>Running away in fear: legs driven, arms flapping.</summary>
        public static CavePose[] Flee()
        {
            // Flee inherits lean, hip drop and leg timing from Run. Run builds a new array on each
            // call, so overwriting its frames here leaves other callers' frames unchanged.
            var r = Run(CaveTool.None);
            // Each tuple holds back arm, back elbow, front arm and front elbow for one Run frame,
            // in order. There must be at least as many entries as Run returns (four), or the loop
            // throws IndexOutOfRangeException.
            var flap = new (double, double, double, double)[] { (150, 20, 170, -10), (140, 30, 160, 0), (155, 10, 175, -20), (145, 25, 165, -5) };
            for (int i = 0; i < r.Length; i++)
            {
                r[i].BackArm = flap[i].Item1; r[i].BackElbow = flap[i].Item2;
                r[i].FrontArm = flap[i].Item3; r[i].FrontElbow = flap[i].Item4;
                // Head -14 replaces Run's -4 in every frame. This is the same tipped-back value
                // that Cheer uses.
                r[i].Head = -14;
            }
            return r;
        }

        /// <summary>Kneeling strikes with the arm at three different levels.</summary>
        public static CavePose[] Strike()
        {
            // Strike has no tool. Arm and elbow go 150/10, 70/40, 110/20, which puts the arm high,
            // then low, then middle.
            return
            [
                Kneel(150, 10, CaveTool.None),
                Kneel(70, 40, CaveTool.None),
                Kneel(110, 20, CaveTool.None),
            ];
        }

        /// <summary>Standing, head drooped sad.</summary>
        public static CavePose Sad() => new()
        {
            Tool = CaveTool.None, Head = 30, Lean = 8, BackArm = 4, BackElbow = 6,
            FrontArm = 6, FrontElbow = 8, BackLeg = -5, BackKnee = -3, FrontLeg = 6, FrontKnee = -3,
        };

        /// <summary>Pitcher's windup: throwing arm drawn back, body tensed.</summary>
        public static CavePose Windup() => new()
        {
            Tool = CaveTool.None, Head = -6, Lean = -10,
            BackArm = 20, BackElbow = 30, FrontArm = -120, FrontElbow = -30,
            BackLeg = -14, BackKnee = -6, FrontLeg = 18, FrontKnee = -4,
        };

        /// <summary>Released throw: leaning into the pitch, follow-through.</summary>
        public static CavePose Throw() => new()
        {
            Tool = CaveTool.None, Head = -10, Lean = 16,
            BackArm = -30, BackElbow = 30, FrontArm = 140, FrontElbow = 10,
            BackLeg = -26, BackKnee = -10, FrontLeg = 20, FrontKnee = -8,
        };

        /// <summary>Watching the throw after release.</summary>
        public static CavePose Follow() => new()
        {
            Tool = CaveTool.None, Head = 4, Lean = 22,
            BackArm = -20, BackElbow = 30, FrontArm = 60, FrontElbow = 20,
            BackLeg = -26, BackKnee = -20, FrontLeg = 16, FrontKnee = -10,
        };
    }
}
