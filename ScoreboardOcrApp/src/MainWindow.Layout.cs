/*
 * Builds the window's layout in code, since there is no MainWindow.xaml. InitializeComponent first
 * lets CreateNamedControls make and wire every named control, then gives each one its caption,
 * items, ranges and place in the tree, and puts the unnamed action buttons (by their index in
 * _actionButtons) beside the controls they belong to. Captions are the Spanish strings of the
 * AppLocalizer table, so the language toggle translates them. Combo items follow the enum order
 * the handlers index by, and the two overlay canvases sit over their images in the same grid cell
 * with a transparent background, so they take the mouse everywhere.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace ScoreboardOcr.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the tree from the inside out and assigns it to Content only at the end. In each
    /// DockPanel the docked children are added first, because the last child takes whatever space
    /// is left. So the input row, the status message (trimmed with an ellipsis) and the central
    /// grid fill the rest. The telemetry margins are set after Row has run, so they replace the
    /// 2-pixel default that Fill gave them. The colour set with TextElement.SetForeground on the
    /// live panel is inherited by any text inside it that sets no colour of its own.
    /// </summary>
    private void InitializeComponent()
    {
        CreateNamedControls();
        Title = "Live ScoreBoard OCR — Blackmagic / NDI / OMT 50-60fps → vMix GT, CharacterWorks & XML (torveza.com)";
        Width = 1560;
        Height = 980;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // ── Top bar: input, capture, learning, profile, licence and language ──
        Items(CmbVideoSource, "Simulador Pabellón LED", "Simulador Gráfico Digital", "Blackmagic DeckLink (SDI / HDMI)",
            "NDI 6 Red (50/60fps)", "OMT Red (Open Media Transport)");
        CmbVideoSource.Width = 230;
        CmbDevices.IsEditable = true;
        CmbDevices.Width = 260;
        CmbDevices.ToolTip = "Tarjeta Blackmagic, fuente NDI o dirección OMT (ej. omt://IP:puerto)";
        Items(CmbBmConnector, "Auto", "SDI", "HDMI");
        CmbBmConnector.ToolTip = "Conector físico Blackmagic (Auto / SDI / HDMI)";
        Items(CmbFps, "60 fps", "50 fps");
        BtnRefreshDevices.Content = "Buscar";
        BtnStartStop.Content = "Detener";
        BtnTopLearningToggle.Content = "Aprendizaje: OFF";
        BtnTopLearningToggle.Foreground = Brushes.White;
        BtnLicenseBadge.ToolTip = "Haz clic para activar licencia o ver Hardware ID";
        BtnLicenseBadge.BorderThickness = new Thickness(1);
        var topBar = new DockPanel { Margin = new Thickness(6) };
        var rightTop = Row(Act(0, "Guardar"), Act(1, "Cargar"), BtnLicenseBadge, BtnLangToggle);
        DockPanel.SetDock(rightTop, Dock.Right);
        topBar.Children.Add(rightTop);
        topBar.Children.Add(Row(Caption("ENTRADA:"), CmbVideoSource, CmbDevices, CmbBmConnector, BtnRefreshDevices, CmbFps,
            BtnStartStop, BtnTopLearningToggle));

        // ── Status bar: message and telemetry ──
        var statusBar = new DockPanel { Margin = new Thickness(6, 2, 6, 4) };
        var telemetry = Row(TxtTelemetryFps, TxtTelemetryLatency, TxtTelemetryGlitches, TxtTelemetryVmix, TxtTelemetryUdp);
        foreach (var t in new[] { TxtTelemetryFps, TxtTelemetryLatency, TxtTelemetryGlitches, TxtTelemetryVmix, TxtTelemetryUdp })
            t.Margin = new Thickness(12, 0, 0, 0);
        DockPanel.SetDock(telemetry, Dock.Right);
        statusBar.Children.Add(telemetry);
        TxtStatusMsg.Text = "Listo";
        TxtStatusMsg.TextTrimming = TextTrimming.CharacterEllipsis;
        statusBar.Children.Add(TxtStatusMsg);

        // ── 1. Input feed with the perspective corners ──
        TxtResizeW.Width = 50;
        TxtResizeH.Width = 50;
        var inputPanel = Stack(
            Heading("1. SEÑAL ENTRADA (Arrastra las 4 esquinas del marcador)"),
            Overlay(FullFrameContainer, ImgFullFrame, CanvasPerspective, 640, 360),
            Row(Act(2, "Quad Pabellón"), Act(3, "Quad Recto"), Caption("Resize previo OCR:"), TxtResizeW, Caption("×"), TxtResizeH,
                Act(4, "Aplicar Resize")));

        // ── 2. Rectified board with the reading boxes and the anchor ──
        var rectHeader = Heading("2. MARCADOR RECTIFICADO (Izq: dibujar | Der: mover)");
        rectHeader.ToolTip = "Botón Izq: dibujar ROI del campo activo · Botón Der sobre una caja: mover esa caja · Botón Der en fondo (o Shift+Der): mover TODAS las cajas juntas";
        ChkAnchorEnabled.Content = "Auto-Track Ancla";
        ChkAnchorEnabled.ToolTip = "Reajusta automáticamente las 4 esquinas si la cámara recibe un golpe (< 0,1 ms CPU)";
        ChkAnchorEnabled.VerticalAlignment = VerticalAlignment.Center;
        BtnDrawAnchor.Content = "Dibujar Ancla";
        BtnDrawAnchor.ToolTip = "Activa este botón y arrastra sobre una palabra o logo FIJO del marcador (ej. HOME o PERIOD)";
        BtnDrawAnchor.Foreground = Brushes.White;
        BtnDrawAnchor.Background = new SolidColorBrush(Color.FromRgb(45, 33, 71));
        BtnLockAnchor.Content = "Fijar";
        BtnLockAnchor.ToolTip = "Guarda la imagen de referencia actual del ancla fija";
        BtnResetAnchorQuad.Content = "↺";
        BtnResetAnchorQuad.ToolTip = "Restaura las 4 esquinas originales guardadas al fijar el ancla";
        TxtSanityBanner.Text = "Filtro Anti-Saltos activo — Sólo permite paso -1s y resets configurados";
        TxtSanityBanner.TextWrapping = TextWrapping.Wrap;
        var rectPanel = Stack(
            rectHeader,
            Overlay(RectifiedContainer, ImgRectified, CanvasRois, 560, 280),
            Row(ChkAnchorEnabled, BtnDrawAnchor, BtnLockAnchor, BtnResetAnchorQuad),
            TxtSanityBanner);

        // ── Live validated output and the test actions ──
        var livePanel = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(13, 17, 23)),
            Padding = new Thickness(10),
            Margin = new Thickness(4),
            Child = Stack(
                Heading("SALIDA VALIDADA EN TIEMPO REAL"),
                Stack(Caption("RELOJ PARTIDO"), Row(Big(TxtLiveClock, 40), TxtClockRunBadge)),
                Stack(Caption("POSESIÓN"), Row(Big(TxtLiveShot, 30), TxtShotRunBadge)),
                TeamsRow(),
                Heading("ACCIONES DE PRUEBA Y OVERRIDE EN VIVO"),
                Wrap(Act(5, "Play/Pausa Reloj"), Act(6, "24"), Act(7, "14"), Act(8, "Cuarto 10:00"), Act(9, "+2 Local"),
                    Act(10, "+3 Visit."), Act(11, "+Falta Loc"), Act(12, "+Falta Vis"), Act(13, "TM Loc"), Act(14, "Flecha ◀▶")),
                Act(15, "⚡ Inyectar Salto Falso de Segundos (Probar Filtro Anti-Saltos)"))
        };
        TextElement.SetForeground(livePanel, new SolidColorBrush(Color.FromRgb(201, 209, 217)));

        var upper = new Grid();
        upper.ColumnDefinitions.Add(new ColumnDefinition());
        upper.ColumnDefinitions.Add(new ColumnDefinition());
        upper.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(430) });
        Place(upper, inputPanel, 0, 0);
        Place(upper, rectPanel, 0, 1);
        Place(upper, livePanel, 0, 2);

        // ── Tabs ──
        MainTabs.Items.Add(new TabItem { Header = "  1. Regiones ROI y Calibración OCR  ", Content = BuildFieldsTab() });
        TabLearning.Header = "  2. Modo Aprendizaje (Listado de Caracteres)  ";
        TabLearning.Content = BuildLearningTab();
        MainTabs.Items.Add(TabLearning);
        MainTabs.Items.Add(new TabItem { Header = "  3. Reloj Interno Híbrido y Anti-Saltos  ", Content = Scroll(BuildTimingTab()) });
        MainTabs.Items.Add(new TabItem { Header = "  4. Salida vMix Title (TCP 8099)  ", Content = BuildVmixTab() });
        MainTabs.Items.Add(new TabItem { Header = "  5. CharacterWorks (UDP 5105) y XML  ", Content = BuildOutputsTab() });
        MainTabs.Items.Add(new TabItem { Header = "  6. Log Diagnóstico (Reloj / Subsegundos)  ", Content = BuildLogTab() });

        var center = new Grid();
        center.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        center.RowDefinitions.Add(new RowDefinition());
        Place(center, upper, 0, 0);
        Place(center, MainTabs, 1, 0);

        var root = new DockPanel();
        DockPanel.SetDock(topBar, Dock.Top);
        DockPanel.SetDock(statusBar, Dock.Bottom);
        root.Children.Add(topBar);
        root.Children.Add(statusBar);
        root.Children.Add(center);
        Content = root;
    }

    /// <summary>
    /// LOCAL, PERIODO and VISITANTE side by side; the arrows are hidden, not collapsed, by the
    /// snapshot handler, so they keep their space.
    /// </summary>
    private UIElement TeamsRow()
    {
        // The home arrow sits left of the home score and the away arrow right of the away score,
        // so each one points outward toward its own team.
        TxtHomePossArrow.Text = "◀";
        TxtAwayPossArrow.Text = "▶";
        // One loop styles both badges from (border, label) pairs. Each label becomes its border's
        // only child, so it cannot also be added to another panel.
        foreach (var (badge, label) in new[] { (BadgeHomeBonus, TxtHomeBonusLabel), (BadgeAwayBonus, TxtAwayBonusLabel) })
        {
            label.Text = "BONUS";
            label.FontWeight = FontWeights.Bold;
            badge.Child = label;
            badge.BorderThickness = new Thickness(1);
            badge.CornerRadius = new CornerRadius(3);
            badge.Padding = new Thickness(6, 1, 6, 1);
            badge.HorizontalAlignment = HorizontalAlignment.Left;
        }
        // Three equal star columns; Place puts the home, period and away stacks in columns 0, 1
        // and 2, left to right.
        var grid = new Grid { Margin = new Thickness(0, 6, 0, 6) };
        for (int i = 0; i < 3; i++) grid.ColumnDefinitions.Add(new ColumnDefinition());
        Place(grid, Stack(Caption("LOCAL"), Row(TxtHomePossArrow, Big(TxtLiveHomeScore, 34)), TxtLiveHomeMeta, BadgeHomeBonus), 0, 0);
        Place(grid, Stack(Caption("PERIODO"), Big(TxtLivePeriod, 34)), 0, 1);
        Place(grid, Stack(Caption("VISITANTE"), Row(Big(TxtLiveAwayScore, 34), TxtAwayPossArrow), TxtLiveAwayMeta, BadgeAwayBonus), 0, 2);
        return grid;
    }

    /// <summary>
    /// Configures the field editor controls and returns a three-column grid. Combo captions go in
    /// by position, so inserting one shifts the index of every caption after it.
    /// </summary>
    private UIElement BuildFieldsTab()
    {
        BtnAddCustomParam.Content = "+ Añadir Parámetro";
        BtnRemoveCustomParam.Content = "− Quitar Parámetro";
        LstFields.FontFamily = new FontFamily("Consolas");
        var list = new DockPanel { Margin = new Thickness(4) };
        var listButtons = Row(BtnAddCustomParam, BtnRemoveCustomParam);
        DockPanel.SetDock(listButtons, Dock.Top);
        list.Children.Add(listButtons);
        list.Children.Add(LstFields);

        ChkFieldEnabled.Content = "Campo habilitado";
        Items(CmbCustomKind, "Número / Dígitos", "Reloj (MM:SS / SS.D)", "Testigo ON/OFF", "Puntos LED (0..N)");
        CmbCustomVmixTarget.IsEditable = true;
        CmbCustomVmixTarget.Width = 220;
        CmbCustomVmixTarget.ToolTip = "Capa del GT Title de vMix donde enviar este parámetro (opcional)";
        PanelCustomParamEditor.BorderBrush = Brushes.SteelBlue;
        PanelCustomParamEditor.BorderThickness = new Thickness(1);
        PanelCustomParamEditor.Padding = new Thickness(4);
        PanelCustomParamEditor.Child = Row(Caption("Tipo:"), CmbCustomKind, TxtCustomKeyBadge, CmbCustomVmixTarget);
        Items(CmbFieldMode, "Auto Híbrido (LED + Fuente Gráfica)", "LED 7 Segmentos / Matriz Pabellón", "Fuente Gráfica Digital",
            "Testigo Luminoso (Bonus / Flecha)", "Conteo Puntos LED (Tiempos Muertos)");
        Items(CmbFieldChannel, "Luminancia General", "LED Rojo", "LED Ámbar / Amarillo", "LED Verde", "Blanco / Azul",
            "Oscuro sobre Fondo Claro (Gráfico)", "Auto");
        // Index and value differ by one here: selecting index 2 shows the caption "3". In
        // CmbDilate, by contrast, index and caption match.
        Items(CmbMaxDigits, "1", "2", "3", "4");
        Items(CmbDilate, "0", "1", "2");
        ChkAutoThreshold.Content = "Umbral de brillo automático (adaptativo)";
        SldThreshold.Minimum = 1;
        SldThreshold.Maximum = 254;
        SldThreshold.Width = 220;
        // SmallChange is the arrow-key step and LargeChange the page step. Moving from 0 to either
        // end therefore takes 50 small steps or 10 large ones.
        SldSlant.Minimum = -0.5;
        SldSlant.Maximum = 0.5;
        SldSlant.SmallChange = 0.01;
        SldSlant.LargeChange = 0.05;
        SldSlant.Width = 220;
        // Ten digit captions, so the selected index equals the digit it names (index 7 is "7").
        Items(CmbLearnDigit, "0", "1", "2", "3", "4", "5", "6", "7", "8", "9");
        TxtSelectedFieldTitle.FontWeight = FontWeights.Bold;
        var editor = Stack(
            TxtSelectedFieldTitle, ChkFieldEnabled, PanelCustomParamEditor,
            Row(Caption("Modo de reconocimiento:"), CmbFieldMode),
            Row(Caption("Filtro de canal de color:"), CmbFieldChannel),
            Row(Caption("Máx. Dígitos:"), CmbMaxDigits, Caption("  Dilatación Matriz LED:"), CmbDilate),
            ChkAutoThreshold,
            Row(Caption("Umbral manual:"), SldThreshold, TxtThresholdVal),
            Row(Caption("Inclinación 7-seg:"), SldSlant, TxtSlantVal),
            Row(Caption("Añadir glifo actual como:"), CmbLearnDigit, Act(16, "Añadir al Listado")));

        ImgInspectedMask.Height = 150;
        ImgInspectedMask.Stretch = Stretch.Uniform;
        // Nearest-neighbour scaling keeps each mask pixel a hard-edged block when the small
        // binarized mask is enlarged to 150 high, instead of blurring its edges.
        RenderOptions.SetBitmapScalingMode(ImgInspectedMask, BitmapScalingMode.NearestNeighbor);
        TxtInspectedRaw.TextWrapping = TextWrapping.Wrap;
        var mask = Stack(Heading("MÁSCARA BINARIZADA EN VIVO"),
            new Border { Background = Brushes.Black, Child = ImgInspectedMask }, TxtInspectedRaw);

        // The field list is fixed at 380 wide, with its buttons docked on top so the list fills
        // the rest. The editor sizes to its content inside a scroller, and the mask preview takes
        // the remaining width.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(380) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        Place(grid, list, 0, 0);
        Place(grid, Scroll(editor), 0, 1);
        Place(grid, mask, 0, 2);
        return grid;
    }

    private UIElement BuildLearningTab()
    {
        ChkAutoLearnMode.Content = "Auto-capturar caracteres nuevos en vivo";
        var top = Stack(
            Heading("MODO APRENDIZAJE DE CARACTERES"),
            Caption("Captura las formas reales del marcador y corrige el valor de cualquier carácter que el OCR entienda mal."),
            Row(ChkAutoLearnMode, Act(17, "Capturar Todos los Caracteres en Pantalla"), Act(18, "Capturar Solo del Campo Seleccionado"),
                Act(19, "Limpiar No Editados"), Act(20, "Vaciar Todo"), TxtCatalogStats));

        // Learned glyphs wrap as tiles: thumbnail over its value, framed green once the user has
        // verified the value.
        var tile = new FrameworkElementFactory(typeof(Border)) { Name = "Tile" };
        // DimGray is the unverified default border; the trigger below replaces it by targeting the
        // factory named "Tile".
        tile.SetValue(Border.BorderThicknessProperty, new Thickness(2));
        tile.SetValue(Border.BorderBrushProperty, Brushes.DimGray);
        tile.SetValue(Border.BackgroundProperty, Brushes.Black);
        tile.SetValue(Border.PaddingProperty, new Thickness(2));
        var tileStack = new FrameworkElementFactory(typeof(StackPanel));
        var thumb = new FrameworkElementFactory(typeof(Image));
        thumb.SetBinding(Image.SourceProperty, new Binding(nameof(LearnedGlyphViewItem.Thumbnail)));
        thumb.SetValue(WidthProperty, 32.0);
        thumb.SetValue(HeightProperty, 48.0);
        thumb.SetValue(Image.StretchProperty, Stretch.Fill);
        thumb.SetValue(RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.NearestNeighbor);
        // The name "Badge" is what the second trigger setter targets, so renaming it needs the
        // same change there.
        var badge = new FrameworkElementFactory(typeof(TextBlock)) { Name = "Badge" };
        badge.SetBinding(TextBlock.TextProperty, new Binding(nameof(LearnedGlyphViewItem.ValueBadgeText)));
        badge.SetValue(TextBlock.ForegroundProperty, Brushes.White);
        badge.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
        badge.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        tileStack.AppendChild(thumb);
        tileStack.AppendChild(badge);
        tile.AppendChild(tileStack);
        var template = new DataTemplate(typeof(LearnedGlyphViewItem)) { VisualTree = tile };
        // The trigger matches IsUserVerified equal to true. When the value turns false again, the
        // template's own DimGray border and white text come back.
        var verified = new DataTrigger { Binding = new Binding(nameof(LearnedGlyphViewItem.IsUserVerified)), Value = true };
        verified.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(46, 160, 67)), "Tile"));
        verified.Setters.Add(new Setter(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(126, 231, 135)), "Badge"));
        template.Triggers.Add(verified);
        LstLearnedGlyphs.ItemTemplate = template;
        LstLearnedGlyphs.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
        // Disabling horizontal scrolling limits the WrapPanel to the list's visible width. If the
        // list could scroll sideways, the panel would get unlimited width and put every tile in
        // one row.
        ScrollViewer.SetHorizontalScrollBarVisibility(LstLearnedGlyphs, ScrollBarVisibility.Disabled);
        var listPanel = new DockPanel { Margin = new Thickness(4) };
        var listHeader = Heading("LISTADO DE CARACTERES DETECTADOS / APRENDIDOS (Selecciona uno para cambiar su valor)");
        DockPanel.SetDock(listHeader, Dock.Top);
        listPanel.Children.Add(listHeader);
        listPanel.Children.Add(LstLearnedGlyphs);

        ImgSelectedLearnedZoom.Width = 64;
        ImgSelectedLearnedZoom.Height = 96;
        ImgSelectedLearnedZoom.Stretch = Stretch.Fill;
        RenderOptions.SetBitmapScalingMode(ImgSelectedLearnedZoom, BitmapScalingMode.NearestNeighbor);
        TxtSelectedGlyphInfo.Text = "Sin selección";
        // Five columns lay the ten buttons out as two rows, 0 to 4 above 5 to 9.
        var digits = new UniformGrid { Columns = 5 };
        for (int d = 0; d <= 9; d++)
        {
            // Digit d uses action button 22 + d, so the digit buttons take indices 22 to 31 (digit
            // 7 is index 29). Each button carries its digit as a string Tag.
            var b = Act(22 + d, d.ToString());
            b.Tag = d.ToString();
            digits.Children.Add(b);
        }
        var blank = Act(32, "Marcar como VACÍO / IGNORAR (guiones, puntos o ruido)");
        // The blank choice takes index 32, right after the digit block, and its Tag "-1" sits
        // alongside the digit tags "0" to "9".
        blank.Tag = "-1";
        var footnote = Caption("Los caracteres modificados quedan marcados en verde (✓ Manual), tienen prioridad inmediata en tiempo real y se guardan dentro del archivo de Perfil JSON.");
        footnote.TextWrapping = TextWrapping.Wrap;
        var side = Stack(
            Heading("CARÁCTER"),
            Row(new Border { Background = Brushes.Black, Child = ImgSelectedLearnedZoom }, TxtSelectedGlyphInfo),
            Act(21, "Eliminar"),
            Heading("ASIGNAR / MODIFICAR VALOR EN 1 CLIC:"),
            digits, blank, footnote);

        // Row 0 (auto height) holds the toolbar across both columns. Row 1 splits into the
        // star-width glyph list and the 400-wide detail side inside a scroller.
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(400) });
        Place(grid, top, 0, 0);
        Grid.SetColumnSpan(top, 2);
        Place(grid, listPanel, 1, 0);
        Place(grid, Scroll(side), 1, 1);
        return grid;
    }

    /// <summary>
    /// Returns a plain stack; InitializeComponent wraps it in Scroll so these rows can scroll
    /// vertically.
    /// </summary>
    private UIElement BuildTimingTab()
    {
        ChkInternalSubsec.Content = "Generar subsegundos (décimas) con reloj interno al detectar arranque y parar al congelarse";
        ChkInternalShot.Content = "Gestionar cuenta atrás de Posesión con reloj interno sincronizado (evita mirar décimas todo el rato)";
        ChkTenthsUnder1Min.Content = "Formatear reloj con décimas (SS.D) automáticamente cuando queda menos de 1:00";
        ChkSubMinuteShift.Content = "Detectar cambio automático MM:SS → SS.D en reloj de 4 dígitos (ej. 6:10 → 51.0)";
        ChkShotTenthsUnder5s.Content = "Formatear posesión con décimas (S.D) automáticamente por debajo de 5 segundos";
        ChkAutoBonus.Content = "Activar Bonus automáticamente cuando un equipo alcanza 5 faltas (además del testigo LED)";
        ChkRefereeHold.Content = "Aceptar corrección arbitral manual si el nuevo valor permanece estable durante (ms):";
        TxtShotResets.Width = 160;
        TxtPeriodResets.Width = 160;
        TxtConfirmFrames.Width = 50;
        TxtRefereeHoldMs.Width = 70;
        return Stack(
            Heading("CRONÓMETRO INTERNO DE SUBSEGUNDOS Y POSESIÓN"),
            ChkInternalSubsec, ChkInternalShot, ChkTenthsUnder1Min, ChkSubMinuteShift, ChkShotTenthsUnder5s, ChkAutoBonus,
            Heading("REGLAS ANTI-SALTOS Y RESETS PERMITIDOS"),
            Row(Caption("Resets válidos de Posesión (seg):"), TxtShotResets),
            Row(Caption("Resets válidos de Cuarto (min):"), TxtPeriodResets),
            Row(Caption("Frames confirmación reset / canasta:"), TxtConfirmFrames, Caption(" (~50 ms a 60fps; paso natural -1s = 1 frame)")),
            Row(ChkRefereeHold, TxtRefereeHoldMs));
    }

    private UIElement BuildVmixTab()
    {
        TxtVmixHost.Width = 130;
        TxtVmixPort.Width = 60;
        TxtVmixPort.ToolTip = "El puerto TCP API de vMix es siempre 8099 (aunque cambies el puerto HTTP Web Controller)";
        TxtVmixHttpPort.Width = 60;
        TxtVmixHttpPort.ToolTip = "Puerto Web Controller de vMix (ej. 8088 o 5047)";
        BtnDiscoverVmixTitles.Content = "Buscar GT";
        BtnDiscoverVmixTitles.ToolTip = "Conecta con http://IP:HTTP/api y lista todos los GT Titles de vMix";
        CmbVmixTitles.IsEditable = true;
        CmbVmixTitles.Width = 300;
        CmbVmixTitles.ToolTip = "Selecciona un GT Title detectado en vMix o escribe su nombre/número";
        var autoMap = Act(33, "Auto-Map");
        autoMap.ToolTip = "Asigna automáticamente las variables del GT Title seleccionado";
        ChkEnableVmixTcp.Content = "Enviar datos en vivo por TCP 8099 (< 1 ms)";
        ChkVmixIndicatorVis.Content = "Bonus y Flechas por visibilidad de capa (SetTextVisible / .Source)";
        TxtVmixConnStatus.Text = "Pulsa 'Buscar GT' para listar los títulos de vMix y sus variables.";
        TxtVmixConnStatus.TextWrapping = TextWrapping.Wrap;

        // GetVmixFieldCombos and labels are parallel arrays: combo i is captioned labels[i]. The
        // helper must therefore return at most 13 combos, in the order Reloj, Posesión, and so on
        // to Flecha V.
        var combos = GetVmixFieldCombos();
        string[] labels = { "Reloj:", "Posesión:", "Local:", "Visitante:", "Faltas L:", "Faltas V:", "Periodo:", "TM Loc:", "TM Vis:",
            "Bonus L:", "Bonus V:", "Flecha L:", "Flecha V:" };
        // IsEditable lets the user type a variable name that is not among the dropdown items.
        foreach (var c in combos)
        {
            c.IsEditable = true;
            c.Width = 180;
        }
        // A two-column UniformGrid fills row by row, so entry i lands in row i / 2, column i % 2.
        // The 13 entries make 7 rows with the last cell empty, and "Reloj:" sits beside
        // "Posesión:" on the first row.
        var map = new UniformGrid { Columns = 2, HorizontalAlignment = HorizontalAlignment.Left };
        for (int i = 0; i < combos.Length; i++)
            map.Children.Add(Row(Fixed(Caption(labels[i]), 80), combos[i]));

        var left = Stack(
            Heading("VMIX GT TITLE DIRECTO — API HTTP (8088) + TCP (8099)"),
            Row(Caption("IP vMix:"), TxtVmixHost, Caption("Puerto TCP API fijo de vMix = 8099"), TxtVmixPort, Caption("HTTP:"), TxtVmixHttpPort),
            Row(BtnDiscoverVmixTitles, CmbVmixTitles, autoMap),
            Row(ChkEnableVmixTcp, Act(34, "Sincronizar")),
            ChkVmixIndicatorVis,
            TxtVmixConnStatus,
            Heading("VARIABLES DEL GT TITLE (desplegable con todos los textos/imágenes del título)"),
            map);

        TxtVmixVarsHeader.Text = "VARIABLES DEL GT TITLE SELECCIONADO";
        TxtVmixVarsHeader.FontWeight = FontWeights.Bold;
        // Both monitors are read-only and 160 high, and scroll both ways with wrapping off, so a
        // long command stays on one line.
        AsMonitor(TxtVmixDiscoveredVars, 160);
        TxtVmixDiscoveredVars.Text = "Pulsa 'Buscar GT' y selecciona un GT Title para ver todas sus variables de texto e imagen.";
        AsMonitor(TxtVmixLivePreview, 160);
        var right = Stack(TxtVmixVarsHeader, TxtVmixDiscoveredVars, Heading("MONITOR EN VIVO — COMANDOS VMIX TCP API (8099)"), TxtVmixLivePreview);
        return TwoColumns(Scroll(left), right);
    }

    private UIElement BuildOutputsTab()
    {
        ChkEnableUdp.Content = "Enviar Key-Value por UDP en tiempo real (mínima latencia)";
        ChkEnableXml.Content = "Guardar archivo XML en tiempo real (lectura compartida sin bloqueo)";
        ChkEnableHttpXml.Content = "Servir también XML/KV por HTTP local puerto:";
        ChkEnableCwHttp.Content = "Enviar también JSON set_text (HTTP 5201):";
        TxtUdpHost.Width = 130;
        TxtUdpPort.Width = 60;
        TxtXmlPath.Width = 320;
        TxtHttpXmlPort.Width = 60;
        TxtCwHttpUrl.Width = 280;

        // Twelve key boxes are paired by index with twelve labels. The order differs from the
        // title tab (Flecha comes before the timeouts), so each tab keeps its own label array.
        var keys = new[] { KeyClock, KeyShot, KeyHome, KeyAway, KeyHomeF, KeyAwayF, KeyPeriod, KeyPoss, KeyHomeTo, KeyAwayTo, KeyHomeB, KeyAwayB };
        string[] labels = { "Reloj:", "Posesión:", "Local:", "Visitante:", "Faltas L:", "Faltas V:", "Periodo:", "Flecha:", "TM Loc:",
            "TM Vis:", "Bonus L:", "Bonus V:" };
        var map = new UniformGrid { Columns = 2, HorizontalAlignment = HorizontalAlignment.Left };
        for (int i = 0; i < keys.Length; i++)
        {
            keys[i].Width = 150;
            map.Children.Add(Row(Fixed(Caption(labels[i]), 80), keys[i]));
        }

        var left = Stack(
            ChkEnableUdp,
            Row(Caption("IP Servidor CW:"), TxtUdpHost, Caption("  Puerto UDP:"), TxtUdpPort, Act(35, "Enviar Test")),
            ChkEnableXml,
            Row(Caption("Ruta XML:"), TxtXmlPath, Act(36, "...")),
            Row(ChkEnableHttpXml, TxtHttpXmlPort),
            Row(ChkEnableCwHttp, TxtCwHttpUrl),
            Heading("NOMBRES DE VARIABLES (KEY=VALUE & XML)"),
            map);
        // A read-only monitor 300 high, configured by AsMonitor like the title tab's monitors.
        AsMonitor(TxtLivePayloadPreview, 300);
        var right = Stack(Heading("MONITOR EN VIVO — PAQUETE UDP KEY=VALUE (PUERTO 5105)"), TxtLivePayloadPreview);
        return TwoColumns(Scroll(left), right);
    }

    private UIElement BuildLogTab()
    {
        ChkPauseLog.Content = "Pausar captura de log";
        ChkVerboseFrameLog.Content = "Registrar TODOS los frames 50/60fps (por defecto solo cambios y bloqueos)";
        // A NaN height leaves the height automatic. As the DockPanel's last child, the log box
        // then stretches over all the space below its toolbar.
        AsMonitor(TxtClockDiagLog, double.NaN);
        var panel = new DockPanel { Margin = new Thickness(4) };
        var bar = Row(ChkPauseLog, ChkVerboseFrameLog, Act(37, "Copiar Log"), Act(38, "Guardar .txt"), Act(39, "Limpiar"), TxtLogCount);
        DockPanel.SetDock(bar, Dock.Top);
        panel.Children.Add(bar);
        panel.Children.Add(TxtClockDiagLog);
        return panel;
    }

    // ── Small builders used above ──

    /// <summary>Gives the unnamed action button at index i its caption and returns it.</summary>
    private Button Act(int i, string caption)
    {
        // Returns the shared button itself. This layout uses each index from 0 to 39 exactly once,
        // since adding one button to a second panel would fail because it already has a parent.
        _actionButtons[i].Content = caption;
        return _actionButtons[i];
    }

    /// <summary>Items are ComboBoxItems with string content, so AppLocalizer translates them.</summary>
    private static void Items(ComboBox combo, params string[] captions)
    {
        // SelectedIndex follows caption order: in CmbFps, index 0 is "60 fps" and index 1 is "50
        // fps".
        foreach (var c in captions)
            combo.Items.Add(new ComboBoxItem { Content = c });
    }

    /// <summary>
    /// Puts the image and its overlay canvas in the same cell of a fixed-size container, both
    /// filling it exactly, and scales the whole to the space with the aspect kept.
    /// </summary>
    private static Viewbox Overlay(Grid container, Image image, Canvas canvas, double w, double h)
    {
        // The container's fixed size is the canvas's coordinate space. With 640×360, a pointer at
        // the right edge reads x = 640 on the canvas, however large the Viewbox draws it.
        container.Width = w;
        container.Height = h;
        container.Background = Brushes.Black;
        image.Stretch = Stretch.Fill;
        // A transparent (not null) background makes the canvas hit-testable over its whole area.
        // Clipping stops shapes drawn past an edge from spilling over neighbouring controls.
        canvas.Background = Brushes.Transparent;
        canvas.ClipToBounds = true;
        // The canvas is added after the image, so it draws on top of the image in the shared cell.
        container.Children.Add(image);
        container.Children.Add(canvas);
        // MaxHeight equal to the native height lets the Viewbox shrink the content to fit but not
        // scale it above that height (360 or 280).
        return new Viewbox { Child = container, Stretch = Stretch.Uniform, MaxHeight = h, Margin = new Thickness(2) };
    }

    private static void AsMonitor(TextBox box, double height)
    {
        // Read-only with AcceptsReturn, so multi-line text set from code shows as separate lines
        // in a fixed-width font.
        box.IsReadOnly = true;
        box.AcceptsReturn = true;
        box.TextWrapping = TextWrapping.NoWrap;
        box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        box.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        box.FontFamily = new FontFamily("Consolas");
        box.Height = height;
    }

    /// <summary>
    /// Caption and Heading set non-zero margins, so Fill leaves their spacing alone.
    /// </summary>
    private static TextBlock Caption(string text) =>
        new() { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 4, 0) };

    private static TextBlock Heading(string text) =>
        new() { Text = text, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 6, 0, 4) };

    private static TextBlock Big(TextBlock block, double size)
    {
        // Styles the given block in place and returns it, so it can be nested directly inside a
        // Row or Stack call.
        block.FontSize = size;
        block.FontWeight = FontWeights.Bold;
        block.FontFamily = new FontFamily("Consolas");
        return block;
    }

    private static FrameworkElement Fixed(FrameworkElement element, double width)
    {
        // The 80-wide captions in the mapping grids make every combo or key box start at the same
        // x.
        element.Width = width;
        return element;
    }

    private static StackPanel Row(params UIElement[] children) => Fill(new StackPanel { Orientation = Orientation.Horizontal }, children);

    private static StackPanel Stack(params UIElement[] children) => Fill(new StackPanel { Margin = new Thickness(4) }, children);

    private static WrapPanel Wrap(params UIElement[] children) => Fill(new WrapPanel(), children);

    /// <summary>
    /// Only FrameworkElements still at the zero default margin get 2 pixels, so a margin set
    /// earlier survives. A margin set after the call replaces this default.
    /// </summary>
    private static T Fill<T>(T panel, UIElement[] children) where T : Panel
    {
        foreach (var child in children)
        {
            if (child is FrameworkElement fe && fe.Margin == default)
                fe.Margin = new Thickness(2);
            panel.Children.Add(child);
        }
        return panel;
    }

    /// <summary>
    /// Only the vertical bar is set. The horizontal bar keeps the ScrollViewer default of disabled,
    /// so content is measured to the visible width and wrapping still works.
    /// </summary>
    private static ScrollViewer Scroll(UIElement content) =>
        new() { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    private static Grid TwoColumns(UIElement left, UIElement right)
    {
        // Two equal star columns split the available width evenly between the left and right
        // content.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        Place(grid, left, 0, 0);
        Place(grid, right, 0, 1);
        return grid;
    }

    private static void Place(Grid grid, UIElement element, int row, int column)
    {
        // Row and column are zero-based; for cell (0, 0) these attached values equal their
        // defaults.
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }
}
