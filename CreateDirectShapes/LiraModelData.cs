/*
 * Holds immutable carriers for data read from a LIRA model: nodes, elements, element
 * characteristics, sections and stiffness records. It also holds the logic that ties that model to
 * Revit coordinates. LiraNodeBinding pairs two LIRA node numbers with two Revit points, checks
 * that a model comes from the same source and contains both nodes, and then asks
 * LiraImportTransform for a plan rotation about Z plus a translation fitted to the two pairs.
 * LiraNodeBindingWindow is a WPF dialog that edits a shared LiraNodeBindingDraft. Its
 * point-selection buttons close it at once with a recorded action. Its Done button validates the
 * input and computes the transform before closing.
 */
using Autodesk.Revit.DB;
using QuaviBex.RevitCommon;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

namespace CreateDirectShapes
{
    /// <summary>
    /// Result of reading one model. Nodes are looked up by node number, as CreateTransform does
    /// with the bound node numbers.
    /// </summary>
    internal sealed class LiraModelData
    {
        public LiraModelData(string modelPath, string geometryUnits, IReadOnlyDictionary<int, LiraNodeData> nodes, IReadOnlyList<LiraElementData> elements, LiraElementCharacteristicsData elementCharacteristics, string messages)
        {
            ModelPath = modelPath;
            GeometryUnits = geometryUnits;
            Nodes = nodes;
            Elements = elements;
            // A null characteristics object is replaced by the shared empty instance, so readers
            // can query its dictionaries without a null check.
            ElementCharacteristics = elementCharacteristics ?? LiraElementCharacteristicsData.Empty;
            Messages = messages;
        }

        public string ModelPath { get; }

        public string GeometryUnits { get; }

        public IReadOnlyDictionary<int, LiraNodeData> Nodes { get; }

        public IReadOnlyList<LiraElementData> Elements { get; }

        public LiraElementCharacteristicsData ElementCharacteristics { get; }

        public string Messages { get; }
    }

    internal sealed class LiraNodeData
    {
        public LiraNodeData(int number, XYZ point)
        {
            Number = number;
            Point = point;
        }

        public int Number { get; }

        /// <summary>
        /// LiraImportTransform.Create compares these points directly with Revit points and reports
        /// the mismatch in feet, so both must already use the same units.
        /// </summary>
        public XYZ Point { get; }
    }

    /// <summary>
    /// Carries the lowest and highest node found in a model, with their elevations, together with
    /// the source path, unit text and messages.
    /// </summary>
    internal sealed class LiraNodeElevationExtents
    {
        public LiraNodeElevationExtents(string modelPath, string geometryUnits, int bottomNodeNumber, double bottomElevation, int topNodeNumber, double topElevation, string messages)
        {
            ModelPath = modelPath;
            GeometryUnits = geometryUnits;
            BottomNodeNumber = bottomNodeNumber;
            BottomElevation = bottomElevation;
            TopNodeNumber = topNodeNumber;
            TopElevation = topElevation;
            Messages = messages;
        }

        public string ModelPath { get; }

        public string GeometryUnits { get; }

        public int BottomNodeNumber { get; }

        public double BottomElevation { get; }

        public int TopNodeNumber { get; }

        public double TopElevation { get; }

        public string Messages { get; }
    }

    /// <summary>
    /// One model element: its number, its integer type and the numbers of the nodes it connects, in
    /// order.
    /// </summary>
    internal sealed class LiraElementData
    {
        public LiraElementData(int number, int type, IReadOnlyList<int> nodeNumbers)
        {
            Number = number;
            Type = type;
            // ToArray copies the node list, so later changes to the caller's list do not reach
            // this element. A null list throws here.
            NodeNumbers = nodeNumbers.ToArray();
        }

        public int Number { get; }

        public int Type { get; }

        public IReadOnlyList<int> NodeNumbers { get; }
    }

    /// <summary>
    /// Per-element characteristics, each dictionary keyed by an int. A missing key simply means no
    /// value was recorded.
    /// </summary>
    internal sealed class LiraElementCharacteristicsData
    {
        public LiraElementCharacteristicsData(
            IReadOnlyDictionary<int, int> designSectionCounts,
            IReadOnlyDictionary<int, int> stiffnessNumbers,
            IReadOnlyDictionary<int, string> localAxisAngles,
            IReadOnlyDictionary<int, LiraBarOffsetsData> barOffsets)
        {
            DesignSectionCounts = designSectionCounts;
            StiffnessNumbers = stiffnessNumbers;
            LocalAxisAngles = localAxisAngles;
            BarOffsets = barOffsets;
        }

        public IReadOnlyDictionary<int, int> DesignSectionCounts { get; }

        public IReadOnlyDictionary<int, int> StiffnessNumbers { get; }

        public IReadOnlyDictionary<int, string> LocalAxisAngles { get; }

        public IReadOnlyDictionary<int, LiraBarOffsetsData> BarOffsets { get; }

        /// <summary>
        /// A single shared instance with four empty dictionaries, used by LiraModelData when no
        /// characteristics are supplied.
        /// </summary>
        public static LiraElementCharacteristicsData Empty { get; } =
            new LiraElementCharacteristicsData(
                new Dictionary<int, int>(),
                new Dictionary<int, int>(),
                new Dictionary<int, string>(),
                new Dictionary<int, LiraBarOffsetsData>());
    }

    /// <summary>
    /// Holds six offset values for the two bar ends exactly as text, with no numeric parsing.
    /// </summary>
    internal sealed class LiraBarOffsetsData
    {
        public LiraBarOffsetsData(string ax1, string ay1, string az1, string ax2, string ay2, string az2)
        {
            Ax1 = ax1;
            Ay1 = ay1;
            Az1 = az1;
            Ax2 = ax2;
            Ay2 = ay2;
            Az2 = az2;
        }

        public string Ax1 { get; }

        public string Ay1 { get; }

        public string Az1 { get; }

        public string Ax2 { get; }

        public string Ay2 { get; }

        public string Az2 { get; }
    }

    internal sealed class LiraSectionData
    {
        public LiraSectionData(string modelPath, IReadOnlyDictionary<int, LiraElementSectionData> elements, string messages)
        {
            ModelPath = modelPath;
            Elements = elements;
            Messages = messages;
        }

        public string ModelPath { get; }

        public IReadOnlyDictionary<int, LiraElementSectionData> Elements { get; }

        public string Messages { get; }
    }

    /// <summary>
    /// Section description for one element. Dimensions and raw parameters stay as strings, while
    /// the stiffness number and type are ints.
    /// </summary>
    internal sealed class LiraElementSectionData
    {
        public LiraElementSectionData(int elementNumber, int stiffnessNumber, int stiffnessType, string stiffnessName, string sectionType, string shape, string height, string width, string rawParameters)
        {
            ElementNumber = elementNumber;
            StiffnessNumber = stiffnessNumber;
            StiffnessType = stiffnessType;
            StiffnessName = stiffnessName;
            SectionType = sectionType;
            Shape = shape;
            Height = height;
            Width = width;
            RawParameters = rawParameters;
        }

        public int ElementNumber { get; }

        public int StiffnessNumber { get; }

        public int StiffnessType { get; }

        public string StiffnessName { get; }

        public string SectionType { get; }

        public string Shape { get; }

        public string Height { get; }

        public string Width { get; }

        public string RawParameters { get; }
    }

    /// <summary>
    /// One stiffness record, keeping the raw parameter text alongside a name-to-value dictionary
    /// built from it.
    /// </summary>
    internal sealed class LiraStiffnessData
    {
        public LiraStiffnessData(int number, int type, string name, string rawParameters, IReadOnlyDictionary<string, string> parameters)
        {
            Number = number;
            Type = type;
            Name = name;
            RawParameters = rawParameters;
            Parameters = parameters;
        }

        public int Number { get; }

        public int Type { get; }

        public string Name { get; }

        public string RawParameters { get; }

        public IReadOnlyDictionary<string, string> Parameters { get; }
    }

    /// <summary>
    /// Binding of two LIRA nodes to two Revit points for one source file. A null source path
    /// becomes an empty string, and both points are mandatory.
    /// </summary>
    internal sealed class LiraNodeBinding
    {
        public LiraNodeBinding(string sourcePath, int firstNodeNumber, int secondNodeNumber, XYZ firstRevitPoint, XYZ secondRevitPoint)
        {
            SourcePath = sourcePath ?? string.Empty;
            FirstNodeNumber = firstNodeNumber;
            SecondNodeNumber = secondNodeNumber;
            FirstRevitPoint = firstRevitPoint ?? throw new ArgumentNullException(nameof(firstRevitPoint));
            SecondRevitPoint = secondRevitPoint ?? throw new ArgumentNullException(nameof(secondRevitPoint));
        }

        public string SourcePath { get; }

        public int FirstNodeNumber { get; }

        public int SecondNodeNumber { get; }

        public XYZ FirstRevitPoint { get; }

        public XYZ SecondRevitPoint { get; }

        /// <summary>
        /// Compares paths after resolving both to full paths, case-insensitively, so "C:\M\a.txt"
        /// and "c:\m\..\M\A.TXT" match. Relative paths resolve against the current directory. A
        /// null or blank argument never matches.
        /// </summary>
        public bool IsForSource(string sourcePath)
        {
            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                return false;
            }

            // GetFullPath throws on some inputs, such as an empty stored path or invalid
            // characters. In that case the raw strings are compared instead.
            try
            {
                return string.Equals(Path.GetFullPath(SourcePath), Path.GetFullPath(sourcePath), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(SourcePath, sourcePath, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Checks run in a fixed order: a null model, then a source mismatch, then each node's
        /// presence. Only after all pass are the stored node points and Revit points handed to
        /// Create. Each failure throws InvalidOperationException, and the missing-node message
        /// includes the node number.
        /// </summary>
        public LiraImportTransform CreateTransform(LiraModelData model)
        {
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            if (!IsForSource(model.ModelPath))
            {
                throw new InvalidOperationException("Привязка была создана для другого источника LIRA.");
            }

            if (!model.Nodes.TryGetValue(FirstNodeNumber, out LiraNodeData firstNode))
            {
                throw new InvalidOperationException($"В схеме LIRA не найден узел {FirstNodeNumber}.");
            }

            if (!model.Nodes.TryGetValue(SecondNodeNumber, out LiraNodeData secondNode))
            {
                throw new InvalidOperationException($"В схеме LIRA не найден узел {SecondNodeNumber}.");
            }

            return LiraImportTransform.Create(firstNode.Point, secondNode.Point, FirstRevitPoint, SecondRevitPoint);
        }
    }

    /// <summary>
    /// Rigid plan transform: rotation about the world Z axis through the origin, followed by a 3D
    /// translation. There is no scaling, so a length mismatch between the pairs appears only as
    /// residual.
    /// </summary>
    internal sealed class LiraImportTransform
    {
        /// <summary>
        /// Minimum plan distance, in feet, that each point pair must span for a direction to be
        /// defined.
        /// </summary>
        private const double DirectionToleranceFeet = 0.0000001;

        private LiraImportTransform(bool isIdentity, double rotationAngleRadians, XYZ translation, double maxResidualFeet)
        {
            IsIdentity = isIdentity;
            RotationAngleRadians = rotationAngleRadians;
            Translation = translation ?? XYZ.Zero;
            MaxResidualFeet = maxResidualFeet;
        }

        /// <summary>
        /// Shared no-op transform; OfPoint returns its input unchanged for it.
        /// </summary>
        public static LiraImportTransform Identity { get; } =
            new LiraImportTransform(true, 0.0, XYZ.Zero, 0.0);

        public bool IsIdentity { get; }

        public double RotationAngleRadians { get; }

        public XYZ Translation { get; }

        public double MaxResidualFeet { get; }

        /// <summary>
        /// Uses only X and Y to find the angle. The signed angle from the source plan vector to the
        /// target plan vector comes from atan2(cross, dot). Example: source vector (1,0) and target
        /// (0,2) give cross 2, dot 0, angle π/2. Z takes part only through the midpoints, so
        /// vertical offset goes into the translation.
        /// </summary>
        public static LiraImportTransform Create(XYZ firstSourcePoint, XYZ secondSourcePoint, XYZ firstTargetPoint, XYZ secondTargetPoint)
        {
            // Null input is reported as InvalidOperationException rather than
            // ArgumentNullException, matching the other binding errors.
            if (firstSourcePoint == null || secondSourcePoint == null || firstTargetPoint == null || secondTargetPoint == null)
            {
                throw new InvalidOperationException("Для привязки должны быть заданы обе пары точек.");
            }

            XYZ sourceVector = secondSourcePoint.Subtract(firstSourcePoint);
            XYZ targetVector = secondTargetPoint.Subtract(firstTargetPoint);
            // Plan lengths ignore Z, so two nodes stacked vertically count as coincident and are
            // rejected.
            double sourceLength = Math.Sqrt(sourceVector.X * sourceVector.X + sourceVector.Y * sourceVector.Y);
            double targetLength = Math.Sqrt(targetVector.X * targetVector.X + targetVector.Y * targetVector.Y);

            if (sourceLength < DirectionToleranceFeet)
            {
                throw new InvalidOperationException("Выбранные узлы LIRA должны различаться по координатам X/Y.");
            }

            if (targetLength < DirectionToleranceFeet)
            {
                throw new InvalidOperationException("Выбранные точки Revit должны различаться в плане.");
            }

            double cross = sourceVector.X * targetVector.Y - sourceVector.Y * targetVector.X;
            double dot = sourceVector.X * targetVector.X + sourceVector.Y * targetVector.Y;
            double angle = Math.Atan2(cross, dot);
            // Matching the rotated source midpoint to the target midpoint splits any length
            // mismatch evenly between both ends instead of pinning one end. Example: source
            // (0,0,0)-(10,0,0) and target (0,0,0)-(10.02,0,0) give angle 0 and translation
            // (0.01,0,0), which leaves a 0.01 ft residual at each end.
            XYZ sourceMidpoint = Midpoint(firstSourcePoint, secondSourcePoint);
            XYZ targetMidpoint = Midpoint(firstTargetPoint, secondTargetPoint);
            // The midpoint is rotated about the origin, the same pivot OfPoint uses, so the
            // translation is only valid together with that pivot.
            XYZ rotatedSourceMidpoint = RotateAroundZ(sourceMidpoint, angle);
            XYZ translation = targetMidpoint.Subtract(rotatedSourceMidpoint);
            XYZ firstTransformed = RotateAroundZ(firstSourcePoint, angle).Add(translation);
            XYZ secondTransformed = RotateAroundZ(secondSourcePoint, angle).Add(translation);
            // The larger of the two end-point misfits, in feet. LiraNodeBindingWindow converts it
            // to millimetres to decide whether to warn.
            double maxResidual = Math.Max(
                firstTransformed.DistanceTo(firstTargetPoint),
                secondTransformed.DistanceTo(secondTargetPoint));

            return new LiraImportTransform(false, angle, translation, maxResidual);
        }

        /// <summary>
        /// Non-identity points are rotated about the origin first and then translated, the same
        /// order Create used to derive the translation.
        /// </summary>
        public XYZ OfPoint(XYZ point)
        {
            if (point == null)
            {
                throw new ArgumentNullException(nameof(point));
            }

            return IsIdentity
                ? point
                : RotateAroundZ(point, RotationAngleRadians).Add(Translation);
        }

        /// <summary>
        /// Component-wise average, Z included, so the translation's Z is the difference of the pair
        /// midpoint heights.
        /// </summary>
        private static XYZ Midpoint(XYZ first, XYZ second)
        {
            return new XYZ(
                (first.X + second.X) / 2.0,
                (first.Y + second.Y) / 2.0,
                (first.Z + second.Z) / 2.0);
        }

        /// <summary>
        /// Counter-clockwise rotation in plan with Z untouched. Example: (1,0,5) at π/2 becomes
        /// about (0,1,5), since cos(π/2) is a tiny nonzero double.
        /// </summary>
        private static XYZ RotateAroundZ(XYZ point, double angle)
        {
            double cosine = Math.Cos(angle);
            double sine = Math.Sin(angle);
            return new XYZ(
                point.X * cosine - point.Y * sine,
                point.X * sine + point.Y * cosine,
                point.Z);
        }
    }

    /// <summary>
    /// Modal dialog over a LiraNodeBindingDraft. It reads node numbers as text and shows the
    /// draft's Revit points, but never assigns those points itself.
    /// </summary>
    internal sealed class LiraNodeBindingWindow : Window
    {
        /// <summary>
        /// Node lookup used to check that typed numbers exist and to fetch their points for the
        /// trial transform.
        /// </summary>
        private readonly IReadOnlyDictionary<int, LiraNodeData> _nodes;
        private readonly System.Windows.Controls.TextBox _firstNodeTextBox;
        private readonly System.Windows.Controls.TextBox _secondNodeTextBox;
        private readonly System.Windows.Controls.TextBlock _firstPointTextBlock;
        private readonly System.Windows.Controls.TextBlock _secondPointTextBlock;

        public LiraNodeBindingWindow(string sourcePath, IReadOnlyDictionary<int, LiraNodeData> nodes, LiraNodeBindingDraft draft)
        {
            _nodes = nodes ?? throw new ArgumentNullException(nameof(nodes));
            Draft = draft ?? throw new ArgumentNullException(nameof(draft));

            // Only the first argument is this window's own title text; formatting is left to
            // PluginVersionInfo.
            Title = PluginVersionInfo.FormatWindowTitle(
                "Привязка схемы LIRA к узлам",
                typeof(LiraNodeBindingWindow).Assembly);
            Width = 650;
            Height = 390;
            MinWidth = 610;
            MinHeight = 360;
            ResizeMode = ResizeMode.CanResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = System.Windows.Media.Brushes.White;

            // The button row is added and docked to the bottom before the content panel. DockPanel
            // stretches its last child into the remaining space, so reversing the order would
            // change the layout.
            var root = new System.Windows.Controls.DockPanel
            {
                Margin = new Thickness(18)
            };

            var buttons = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0)
            };
            System.Windows.Controls.DockPanel.SetDock(buttons, System.Windows.Controls.Dock.Bottom);
            root.Children.Add(buttons);

            var doneButton = CreateButton("Готово", 100);
            // IsDefault makes Enter trigger Done, so keyboard confirmation runs the same
            // validation.
            doneButton.IsDefault = true;
            doneButton.Click += OnDoneClick;
            buttons.Children.Add(doneButton);

            var cancelButton = CreateButton("Отмена", 90);
            // IsCancel lets Esc or this button close the dialog with a false DialogResult, leaving
            // SelectedAction unset by this class.
            cancelButton.IsCancel = true;
            cancelButton.Margin = new Thickness(10, 0, 0, 0);
            buttons.Children.Add(cancelButton);

            var content = new System.Windows.Controls.StackPanel();
            root.Children.Add(content);

            content.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Источник: " + (sourcePath ?? string.Empty),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Foreground = System.Windows.Media.Brushes.DimGray,
                Margin = new Thickness(0, 0, 0, 12)
            });

            content.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Для каждого узла LIRA выберите соответствующую точку конструкции в Revit. Узлы и точки должны различаться в плане.",
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 14)
            });

            // Four columns: label, node number box, pick button, and a star-sized column in which
            // long point text can wrap.
            var grid = new System.Windows.Controls.Grid();
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(110) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(120) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(150) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            content.Children.Add(grid);

            _firstNodeTextBox = AddNodeRow(
                grid,
                0,
                "Первый узел",
                Draft.FirstNodeText,
                "Выбрать точку 1",
                OnSelectFirstPointClick,
                out _firstPointTextBlock);
            _secondNodeTextBox = AddNodeRow(
                grid,
                1,
                "Второй узел",
                Draft.SecondNodeText,
                "Выбрать точку 2",
                OnSelectSecondPointClick,
                out _secondPointTextBlock);
            // The draft may already carry Revit points when the window opens, so their labels are
            // filled in immediately.
            UpdatePointLabels();

            Content = root;
        }

        /// <summary>
        /// Shared with the caller. It keeps typed text on every close through Finish, and it keeps
        /// node numbers only after a successful Done.
        /// </summary>
        public LiraNodeBindingDraft Draft { get; }

        public LiraNodeBindingWindowAction SelectedAction { get; private set; }

        /// <summary>
        /// Adds one auto-height row and places label, text box, button and point label in columns 0
        /// to 3. The row argument must equal the index of the row just added, which holds for the
        /// calls with 0 and 1.
        /// </summary>
        private System.Windows.Controls.TextBox AddNodeRow(
            System.Windows.Controls.Grid grid,
            int row,
            string label,
            string nodeText,
            string buttonText,
            RoutedEventHandler click,
            out System.Windows.Controls.TextBlock pointTextBlock)
        {
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });

            var labelBlock = new System.Windows.Controls.TextBlock
            {
                Text = label,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 6, 8, 6)
            };
            System.Windows.Controls.Grid.SetRow(labelBlock, row);
            grid.Children.Add(labelBlock);

            var nodeTextBox = new System.Windows.Controls.TextBox
            {
                Text = nodeText ?? string.Empty,
                Height = 28,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 6, 10, 6)
            };
            System.Windows.Controls.Grid.SetRow(nodeTextBox, row);
            System.Windows.Controls.Grid.SetColumn(nodeTextBox, 1);
            grid.Children.Add(nodeTextBox);

            var button = CreateButton(buttonText, 140);
            button.Margin = new Thickness(0, 5, 10, 5);
            button.Click += click;
            System.Windows.Controls.Grid.SetRow(button, row);
            System.Windows.Controls.Grid.SetColumn(button, 2);
            grid.Children.Add(button);

            pointTextBlock = new System.Windows.Controls.TextBlock
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 6)
            };
            System.Windows.Controls.Grid.SetRow(pointTextBlock, row);
            System.Windows.Controls.Grid.SetColumn(pointTextBlock, 3);
            grid.Children.Add(pointTextBlock);

            return nodeTextBox;
        }

        /// <summary>
        /// Closes without validating anything; Finish still saves the typed node text into the
        /// draft first.
        /// </summary>
        private void OnSelectFirstPointClick(object sender, RoutedEventArgs e)
        {
            Finish(LiraNodeBindingWindowAction.SelectFirstPoint);
        }

        private void OnSelectSecondPointClick(object sender, RoutedEventArgs e)
        {
            Finish(LiraNodeBindingWindowAction.SelectSecondPoint);
        }

        /// <summary>
        /// Each check shows a warning and returns, leaving the window open. Text is captured first,
        /// so the checks see the current box contents rather than the values the window opened
        /// with.
        /// </summary>
        private void OnDoneClick(object sender, RoutedEventArgs e)
        {
            CaptureText();
            if (!TryReadNodeNumber(Draft.FirstNodeText, out int firstNodeNumber) ||
                !_nodes.ContainsKey(firstNodeNumber))
            {
                ShowWarning("В схеме LIRA не найден первый узел с указанным номером.");
                return;
            }

            if (!TryReadNodeNumber(Draft.SecondNodeText, out int secondNodeNumber) ||
                !_nodes.ContainsKey(secondNodeNumber))
            {
                ShowWarning("В схеме LIRA не найден второй узел с указанным номером.");
                return;
            }

            // Equal numbers would give a zero-length source vector, so this is rejected here with
            // a clearer message.
            if (firstNodeNumber == secondNodeNumber)
            {
                ShowWarning("Укажите два разных узла LIRA.");
                return;
            }

            if (Draft.FirstRevitPoint == null || Draft.SecondRevitPoint == null)
            {
                ShowWarning("Выберите обе соответствующие точки в модели Revit.");
                return;
            }

            // The transform is built only to validate the pair and measure the misfit, and is then
            // discarded. Its exceptions, such as points coinciding in plan, are shown as warnings.
            try
            {
                LiraImportTransform transform = LiraImportTransform.Create(
                    _nodes[firstNodeNumber].Point,
                    _nodes[secondNodeNumber].Point,
                    Draft.FirstRevitPoint,
                    Draft.SecondRevitPoint);
                // Converts feet to millimetres: a residual of 0.01 ft is 3.048 mm, which is under
                // the 10 mm threshold and passes without a prompt.
                double maxResidualMillimeters = transform.MaxResidualFeet * 0.3048 * 1000.0;
                if (maxResidualMillimeters > 10.0)
                {
                    var result = MessageBox.Show(
                        this,
                        "Расстояние между точками Revit отличается от расстояния между узлами LIRA. " +
                        "Максимальная невязка составит " + maxResidualMillimeters.ToString("0.#", CultureInfo.CurrentCulture) +
                        " мм. Продолжить?",
                        Title,
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Exclamation);
                    // Any answer other than Yes keeps the dialog open so the input can be changed.
                    if (result != MessageBoxResult.Yes)
                    {
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                ShowWarning(ex.Message);
                return;
            }

            // Node numbers are written to the draft only after every check has passed.
            Draft.FirstNodeNumber = firstNodeNumber;
            Draft.SecondNodeNumber = secondNodeNumber;
            Finish(LiraNodeBindingWindowAction.Done);
        }

        /// <summary>
        /// Setting DialogResult works only when the window was shown with ShowDialog; on a window
        /// shown any other way WPF throws.
        /// </summary>
        private void Finish(LiraNodeBindingWindowAction action)
        {
            CaptureText();
            SelectedAction = action;
            DialogResult = true;
            Close();
        }

        private void CaptureText()
        {
            Draft.FirstNodeText = _firstNodeTextBox.Text;
            Draft.SecondNodeText = _secondNodeTextBox.Text;
        }

        private void UpdatePointLabels()
        {
            _firstPointTextBlock.Text = FormatPoint(Draft.FirstRevitPoint);
            _secondPointTextBlock.Text = FormatPoint(Draft.SecondRevitPoint);
        }

        private void ShowWarning(string message)
        {
            MessageBox.Show(
                this,
                message,
                Title,
                MessageBoxButton.OK,
                MessageBoxImage.Exclamation);
        }

        /// <summary>
        /// Accepts optional surrounding whitespace and a sign, but no thousands separators, and
        /// requires a value above zero. For example, " 12 " gives 12, while "0", "-3" and "1,000"
        /// are rejected.
        /// </summary>
        private static bool TryReadNodeNumber(string text, out int value)
        {
            return int.TryParse(
                       (text ?? string.Empty).Trim(),
                       NumberStyles.Integer,
                       CultureInfo.InvariantCulture,
                       out value)
                   && value > 0;
        }

        /// <summary>
        /// Revit points are in feet. Each coordinate is multiplied by 0.3048 to get metres and
        /// shown with up to three decimals in the current culture, so 10 ft appears as 3.048. A
        /// null point shows a not-selected message.
        /// </summary>
        private static string FormatPoint(XYZ point)
        {
            if (point == null)
            {
                return "Точка не выбрана";
            }

            return "X=" + (point.X * 0.3048).ToString("0.###", CultureInfo.CurrentCulture) +
                   "; Y=" + (point.Y * 0.3048).ToString("0.###", CultureInfo.CurrentCulture) +
                   "; Z=" + (point.Z * 0.3048).ToString("0.###", CultureInfo.CurrentCulture) + " м";
        }

        private static System.Windows.Controls.Button CreateButton(string text, double width)
        {
            return new System.Windows.Controls.Button
            {
                Content = text,
                Width = width,
                Height = 30,
                Padding = new Thickness(8, 2, 8, 2)
            };
        }
    }

    /// <summary>
    /// Mutable state shared between this window and its caller. The text fields hold raw input, the
    /// number fields are set by a successful Done, and the Revit points are assigned outside the
    /// window.
    /// </summary>
    internal sealed class LiraNodeBindingDraft
    {
        public string FirstNodeText { get; set; }

        public string SecondNodeText { get; set; }

        public int FirstNodeNumber { get; set; }

        public int SecondNodeNumber { get; set; }

        public XYZ FirstRevitPoint { get; set; }

        public XYZ SecondRevitPoint { get; set; }
    }
}
