// Stand-in of the Revit 2022 API (Autodesk.Revit.*) for running the add-in without Revit.

namespace Autodesk.Revit.DB.Structure
{
    /// <summary>
    /// The Revit enum also has Footing (4); this stub has no member with that value.
    /// </summary>
    public enum StructuralType
    {
        NonStructural = 0,
        Beam = 1,
        Brace = 2,
        Column = 3,
        UnknownFraming = 5,
    }

    /// <summary>
    /// Revit's enum has more members than this, among them Wall and KickerBracing, so this stub has
    /// no values 1 or 8.
    /// </summary>
    public enum StructuralInstanceUsage
    {
        Undefined = 0,
        Column = 2,
        Girder = 3,
        Joist = 4,
        Purlin = 5,
        Brace = 6,
        HorizontalBracing = 7,
        Other = 9,
    }

    /// <summary>
    /// Only Steel is defined; Revit's enum also lists Concrete, Wood and other materials, none of
    /// which can be expressed here.
    /// </summary>
    public enum StructuralMaterialType
    {
        Steel = 1,
    }
}

namespace Autodesk.Revit.DB.Structure.StructuralSections
{
    /// <summary>
    /// This is a short subset of Revit's shape list, so many of Revit's shapes cannot be
    /// represented here.
    /// </summary>
    public enum StructuralSectionShape
    {
        NotDefined,
        IWideFlange,
        IParallelFlange,
        IWelded,
        LAngle,
        CParallelFlange,
        CSlopedFlange,
        RectangleHSS,
        RoundHSS,
        PipeStandard,
        StructuralTees,
    }

    public enum StructuralSectionGeneralShape
    {
        NotDefined = 0,
        GeneralI = 1,
        GeneralT = 2,
        GeneralH = 3,
        GeneralR = 4,
        GeneralW = 7,
        GeneralU = 8,
        GeneralLA = 9,
    }

    public class StructuralSection
    {
        internal StructuralSection(StructuralSectionShape shape)
        {
            StructuralSectionShape = shape;
        }

        public StructuralSectionShape StructuralSectionShape { get; }

        public StructuralSectionGeneralShape StructuralSectionGeneralShape
        {
            get
            {
                switch (StructuralSectionShape)
                {
                    case StructuralSectionShape.IWideFlange:
                    case StructuralSectionShape.IParallelFlange:
                    case StructuralSectionShape.IWelded:
                        return StructuralSectionGeneralShape.GeneralI;
                    case StructuralSectionShape.LAngle:
                        return StructuralSectionGeneralShape.GeneralLA;
                    case StructuralSectionShape.CParallelFlange:
                    case StructuralSectionShape.CSlopedFlange:
                        return StructuralSectionGeneralShape.GeneralU;
                    case StructuralSectionShape.StructuralTees:
                        return StructuralSectionGeneralShape.GeneralT;
                    case StructuralSectionShape.RectangleHSS:
                        return StructuralSectionGeneralShape.GeneralH;
                    case StructuralSectionShape.RoundHSS:
                    case StructuralSectionShape.PipeStandard:
                        return StructuralSectionGeneralShape.GeneralR;
                    default:
                        return StructuralSectionGeneralShape.NotDefined;
                }
            }
        }

        public double NominalWeight { get; set; }

        public double SectionArea { get; set; }

        // Reads a section dimension from the type's parameter of that built-in id (0 when absent).
        internal static double Dim(FamilySymbol symbol, BuiltInParameter bip)
        {
            Parameter p = symbol.get_Parameter(bip);
            return p != null ? p.AsDouble() : 0.0;
        }

        /// <summary>
        /// Unlike Revit, which computes sections itself, this stub-only builder fills a section
        /// from a few type parameters of the symbol. A missing parameter reads as 0, and shapes
        /// without a subclass here give null. The many other properties that Revit's sections
        /// carry, such as moments of inertia, do not exist here.
        /// </summary>
        internal static StructuralSection For(FamilySymbol symbol, StructuralSectionShape shape)
        {
            double h = Dim(symbol, BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT);
            double w = Dim(symbol, BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH);
            double tf = Dim(symbol, BuiltInParameter.STRUCTURAL_SECTION_ISHAPE_FLANGETHICKNESS);
            double tw = Dim(symbol, BuiltInParameter.STRUCTURAL_SECTION_ISHAPE_WEBTHICKNESS);
            double d = Dim(symbol, BuiltInParameter.STRUCTURAL_SECTION_COMMON_DIAMETER);
            double tn = Dim(symbol, BuiltInParameter.STRUCTURAL_SECTION_PIPESTANDARD_WALLNOMINALTHICKNESS);
            double td = Dim(symbol, BuiltInParameter.STRUCTURAL_SECTION_PIPESTANDARD_WALLDESIGNTHICKNESS);
            StructuralSection section;
            switch (shape)
            {
                case StructuralSectionShape.IWideFlange:
                    section = new StructuralSectionIWideFlange();
                    break;
                case StructuralSectionShape.IParallelFlange:
                    section = new StructuralSectionIParallelFlange();
                    break;
                case StructuralSectionShape.IWelded:
                    section = new StructuralSectionIWelded();
                    break;
                case StructuralSectionShape.LAngle:
                    section = new StructuralSectionLAngle();
                    break;
                case StructuralSectionShape.CParallelFlange:
                    section = new StructuralSectionCParallelFlange();
                    break;
                case StructuralSectionShape.CSlopedFlange:
                    section = new StructuralSectionCSlopedFlange();
                    break;
                case StructuralSectionShape.StructuralTees:
                    section = new StructuralSectionStructuralTees();
                    break;
                case StructuralSectionShape.RectangleHSS:
                    section = new StructuralSectionRectangleHSS();
                    break;
                case StructuralSectionShape.RoundHSS:
                    section = new StructuralSectionRoundHSS();
                    break;
                case StructuralSectionShape.PipeStandard:
                    section = new StructuralSectionPipeStandard();
                    break;
                default:
                    return null;
            }
            if (section is StructuralSectionHotRolled hr)
            {
                hr.Height = h;
                hr.Width = w;
                hr.FlangeThickness = tf;
                hr.WebThickness = tw;
            }
            if (section is StructuralSectionRectangleHSS rect)
            {
                rect.Height = h;
                rect.Width = w;
                rect.WallNominalThickness = tn;
                rect.WallDesignThickness = td;
            }
            if (section is StructuralSectionRoundHSS round)
            {
                round.Diameter = d;
                round.WallNominalThickness = tn;
                round.WallDesignThickness = td;
            }
            if (section is StructuralSectionPipeStandard pipe)
            {
                pipe.Diameter = d;
                pipe.WallNominalThickness = tn;
                pipe.WallDesignThickness = td;
            }
            section.SectionArea = Dim(symbol, BuiltInParameter.STRUCTURAL_SECTION_AREA);
            section.NominalWeight = Dim(symbol, BuiltInParameter.STRUCTURAL_SECTION_COMMON_NOMINAL_WEIGHT);
            return section;
        }
    }

    // Open hot-rolled shapes: height, width, flange and web thickness.
    public class StructuralSectionHotRolled : StructuralSection
    {
        internal StructuralSectionHotRolled(StructuralSectionShape shape) : base(shape) { }

        public double Height { get; set; }
        public double Width { get; set; }
        public double FlangeThickness { get; set; }
        public double WebThickness { get; set; }
    }

    public class StructuralSectionIShaped : StructuralSectionHotRolled
    {
        internal StructuralSectionIShaped(StructuralSectionShape shape) : base(shape) { }
    }

    public class StructuralSectionIWideFlange : StructuralSectionIShaped
    {
        public StructuralSectionIWideFlange() : base(StructuralSectionShape.IWideFlange) { }
    }

    public class StructuralSectionIParallelFlange : StructuralSectionIShaped
    {
        public StructuralSectionIParallelFlange() : base(StructuralSectionShape.IParallelFlange) { }
    }

    public class StructuralSectionIWelded : StructuralSectionIShaped
    {
        public StructuralSectionIWelded() : base(StructuralSectionShape.IWelded) { }
    }

    public class StructuralSectionLAngle : StructuralSectionHotRolled
    {
        public StructuralSectionLAngle() : base(StructuralSectionShape.LAngle) { }
    }

    public class StructuralSectionCParallelFlange : StructuralSectionHotRolled
    {
        public StructuralSectionCParallelFlange() : base(StructuralSectionShape.CParallelFlange) { }
    }

    public class StructuralSectionCSlopedFlange : StructuralSectionHotRolled
    {
        public StructuralSectionCSlopedFlange() : base(StructuralSectionShape.CSlopedFlange) { }
    }

    public class StructuralSectionStructuralTees : StructuralSectionHotRolled
    {
        public StructuralSectionStructuralTees() : base(StructuralSectionShape.StructuralTees) { }
    }

    public class StructuralSectionRectangleHSS : StructuralSection
    {
        public StructuralSectionRectangleHSS() : base(StructuralSectionShape.RectangleHSS) { }

        public double Height { get; set; }
        public double Width { get; set; }
        public double WallNominalThickness { get; set; }
        public double WallDesignThickness { get; set; }
    }

    public class StructuralSectionRoundHSS : StructuralSection
    {
        public StructuralSectionRoundHSS() : base(StructuralSectionShape.RoundHSS) { }

        public double Diameter { get; set; }
        public double WallNominalThickness { get; set; }
        public double WallDesignThickness { get; set; }
    }

    public class StructuralSectionPipeStandard : StructuralSection
    {
        public StructuralSectionPipeStandard() : base(StructuralSectionShape.PipeStandard) { }

        public double Diameter { get; set; }
        public double WallNominalThickness { get; set; }
        public double WallDesignThickness { get; set; }
    }
}
