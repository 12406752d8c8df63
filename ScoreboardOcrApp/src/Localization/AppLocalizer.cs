/*
 * Switches the interface text between Spanish and English while the app runs, and keeps the choice
 * per user across sessions. When the class is first used, it loads the saved language, or one
 * derived from the UI culture. The static constructor then loads a fixed table of Spanish/English
 * pairs into two exact-match maps, one for each direction. SetLanguage or ToggleLanguage updates
 * CurrentLang, writes it to a small text file and raises LanguageChanged. ApplyToLogicalTree, given
 * a root element, walks the element tree and swaps each recognized string for its counterpart.
 * Text built in code goes through T or FieldName instead, which pick between two given strings by
 * the current language.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace ScoreboardOcr.App.Localization
{
    /// <summary>
    /// Simple runtime Spanish ↔ English UI localizer.
    /// Keeps an exact-match dictionary of the UI strings and walks the logical
    /// element tree. Unmatched strings are left as-is
    /// (no global string-table refactoring needed).
    /// </summary>
    public static class AppLocalizer
    {
        /// <summary>
        /// Maps each Spanish UI string to its English counterpart and is used while English is
        /// active. Keys compare ordinally, so case, accents, padding spaces and punctuation must
        /// match the element text exactly. For example "Listo" matches, while "listo" or "Listo "
        /// do not.
        /// </summary>
        private static readonly Dictionary<string, string> EsToEn = new(StringComparer.Ordinal);
        /// <summary>
        /// Reverse map from English to Spanish, used while Spanish is active so English text
        /// already on screen can be turned back. It is filled from the same pairs, so it holds the
        /// same entries inverted.
        /// </summary>
        private static readonly Dictionary<string, string> EnToEs = new(StringComparer.Ordinal);

        /// <summary>
        /// Per-user file under the local application data folder, holding "es" or "en". It must
        /// stay declared above CurrentLang. Static field initializers run in textual order, and
        /// LoadInitialLanguage reads this path while CurrentLang is being initialized.
        /// </summary>
        private static readonly string LangFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ScoreboardOcr",
            "ui_lang.txt");

        /// <summary>
        /// Set once when the type is initialized, before the static constructor body runs. It is
        /// always lowercase "es" or "en", because LoadInitialLanguage and SetLanguage only ever
        /// produce those two values. The private setter means every later change goes through
        /// SetLanguage.
        /// </summary>
        public static string CurrentLang { get; private set; } = LoadInitialLanguage();
        /// <summary>
        /// Raised only after CurrentLang has actually changed and the choice was saved, never for a
        /// request that names the language already active. It is invoked synchronously on the
        /// thread that called SetLanguage.
        /// </summary>
        public static event Action? LanguageChanged;

        /// <summary>
        /// Any value other than "en", in any case, counts as Spanish.
        /// </summary>
        public static bool IsEnglish => string.Equals(CurrentLang, "en", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Runs after all static field initializers, so CurrentLang is already loaded here. The
        /// maps are filled once per process and never changed afterward.
        /// </summary>
        static AppLocalizer()
        {
            // Each pair is (Spanish, English). The Spanish side must equal the exact text the
            // markup shows, including the leading and trailing spaces on the tab headers, bullets,
            // arrows and trailing colons. A pair whose two sides are identical maps that text to
            // itself in both directions.
            var pairs = new (string es, string en)[]
            {
                ("Live ScoreBoard OCR — Blackmagic / NDI / OMT 50-60fps → vMix GT, CharacterWorks & XML (torveza.com)", "Live ScoreBoard OCR — Blackmagic / NDI / OMT 50-60fps → vMix GT, CharacterWorks & XML (torveza.com)"),
                ("Licencia — Live ScoreBoard OCR (torveza.com)", "License — Live ScoreBoard OCR (torveza.com)"),
                ("Activación de Licencia", "License Activation"),
                ("SIN LICENCIA", "UNLICENSED"),
                ("torveza.com/live_scoreboard_ocr · Activa tu licencia o prueba gratis 7 minutos.", "torveza.com/live_scoreboard_ocr · Activate your license or try free for 7 minutes."),
                ("ID DE ESTE ORDENADOR (necesario si compras o activas offline)", "THIS COMPUTER HARDWARE ID (needed for purchase or offline activation)"),
                ("Copiar ID", "Copy ID"),
                ("CLAVE DE LICENCIA O ARCHIVO .LIC", "LICENSE KEY OR .LIC FILE"),
                ("Pega aquí tu clave de compra (ej. SBOCR-XXXX-XXXX-XXXX), tu código offline (SBOCR1...) o importa un archivo .lic:", "Paste your Order Key (e.g. SBOCR-XXXX-XXXX-XXXX), offline certificate (SBOCR1...) or import a .lic file:"),
                ("Importar archivo .lic...", "Import .lic file..."),
                ("Activar Licencia", "Activate License"),
                ("Configuración avanzada (URL del servidor web de licencias)", "Advanced settings (License server URL)"),
                ("Servidor oficial de licencias de Live ScoreBoard OCR (https://torveza.com/live_scoreboard_ocr).", "Official Live ScoreBoard OCR license server (https://torveza.com/live_scoreboard_ocr)."),
                ("Listo para activar o iniciar prueba de 7 minutos.", "Ready to activate or start 7-minute trial."),
                ("Comprar / Web", "Buy / Website"),
                ("Quitar Licencia", "Remove License"),
                ("Probar Gratis (7 minutos)", "Free Trial (7 minutes)"),
                ("Salir", "Exit"),
                ("ENTRADA:", "INPUT:"),
                ("Simulador Pabellón LED", "Arena LED Simulator"),
                ("Simulador Gráfico Digital", "Digital Graphic Simulator"),
                ("NDI 6 Red (50/60fps)", "NDI 6 Network (50/60fps)"),
                ("OMT Red (Open Media Transport)", "OMT Network (Open Media Transport)"),
                ("Tarjeta Blackmagic, fuente NDI o dirección OMT (ej. omt://IP:puerto)", "Blackmagic card, NDI source, or OMT address (e.g. omt://IP:port)"),
                ("Conector físico Blackmagic (Auto / SDI / HDMI)", "Blackmagic physical connector (Auto / SDI / HDMI)"),
                ("Buscar", "Scan"),
                ("Detener", "Stop"),
                ("Iniciar", "Start"),
                ("Aprendizaje: OFF", "Learning: OFF"),
                ("● Aprendizaje: ON", "● Learning: ON"),
                ("Guardar", "Save"),
                ("Cargar", "Load"),
                ("Haz clic para activar licencia o ver Hardware ID", "Click to activate license or view Hardware ID"),
                ("1. SEÑAL ENTRADA (Arrastra las 4 esquinas del marcador)", "1. INPUT FEED (Drag the 4 scoreboard corners)"),
                ("Quad Pabellón", "Arena Quad"),
                ("Quad Recto", "Flat Quad"),
                ("Resize previo OCR:", "Pre-OCR Resize:"),
                ("Aplicar Resize", "Apply Resize"),
                ("Listo", "Ready"),
                ("2. MARCADOR RECTIFICADO (Izq: dibujar | Der: mover)", "2. RECTIFIED SCOREBOARD (Left: draw | Right: move)"),
                ("Auto-Track Ancla", "Anchor Auto-Track"),
                ("Reajusta automáticamente las 4 esquinas si la cámara recibe un golpe (< 0,1 ms CPU)", "Automatically shifts the 4 corners if the camera gets bumped (< 0.1 ms CPU)"),
                ("Dibujar Ancla", "Draw Anchor"),
                ("Activa este botón y arrastra sobre una palabra o logo FIJO del marcador (ej. HOME o PERIOD)", "Enable and left-drag over a STATIC printed word/logo on the board (e.g. HOME or PERIOD)"),
                ("Fijar", "Lock"),
                ("Guarda la imagen de referencia actual del ancla fija", "Captures current static anchor reference"),
                ("Restaura las 4 esquinas originales guardadas al fijar el ancla", "Restores original 4 quad corners saved when locking anchor"),
                ("Botón Izq: dibujar ROI del campo activo · Botón Der sobre una caja: mover esa caja · Botón Der en fondo (o Shift+Der): mover TODAS las cajas juntas", "Left-drag: draw ROI for active field · Right-drag inside a box: move that box · Right-drag on background (or Shift+Right-drag): move ALL boxes together"),
                ("Filtro Anti-Saltos activo — Sólo permite paso -1s y resets configurados", "Anti-Jump Filter active — Only allows -1s steps and configured resets"),
                ("SALIDA VALIDADA EN TIEMPO REAL", "VALIDATED REAL-TIME OUTPUT"),
                ("RELOJ PARTIDO", "GAME CLOCK"),
                ("POSESIÓN", "SHOT CLOCK"),
                ("LOCAL", "HOME"),
                ("PERIODO", "PERIOD"),
                ("VISITANTE", "GUEST"),
                ("ACCIONES DE PRUEBA Y OVERRIDE EN VIVO", "TEST ACTIONS & LIVE OVERRIDE"),
                ("Play/Pausa Reloj", "Play/Pause Clock"),
                ("Cuarto 10:00", "Quarter 10:00"),
                ("+2 Local", "+2 Home"),
                ("+3 Visit.", "+3 Guest"),
                ("+Falta Loc", "+Home Foul"),
                ("+Falta Vis", "+Guest Foul"),
                ("TM Loc", "Home TO"),
                ("Flecha ◀▶", "Arrow ◀▶"),
                ("⚡ Inyectar Salto Falso de Segundos (Probar Filtro Anti-Saltos)", "⚡ Inject Fake Clock Jump (Test Anti-Jump Filter)"),
                ("  1. Regiones ROI y Calibración OCR  ", "  1. ROI Regions & OCR Calibration  "),
                ("  2. Modo Aprendizaje (Listado de Caracteres)  ", "  2. Learning Mode (Character List)  "),
                ("  3. Reloj Interno Híbrido y Anti-Saltos  ", "  3. Hybrid Internal Clock & Anti-Jump  "),
                ("  4. Salida vMix Title (TCP 8099)  ", "  4. vMix GT Title Output (TCP 8099)  "),
                ("  5. CharacterWorks (UDP 5105) y XML  ", "  5. CharacterWorks (UDP 5105) & XML  "),
                ("  6. Log Diagnóstico (Reloj / Subsegundos)  ", "  6. Diagnostic Log (Clock / Tenths)  "),
                ("+ Añadir Parámetro", "+ Add Parameter"),
                ("− Quitar Parámetro", "− Remove Parameter"),
                ("Tipo:", "Type:"),
                ("Número / Dígitos", "Number / Digits"),
                ("Reloj (MM:SS / SS.D)", "Clock (MM:SS / SS.D)"),
                ("Testigo ON/OFF", "Indicator ON/OFF"),
                ("Puntos LED (0..N)", "LED Dots (0..N)"),
                ("Capa del GT Title de vMix donde enviar este parámetro (opcional)", "vMix GT Title layer to send this parameter to (optional)"),
                ("Campo habilitado", "Field enabled"),
                ("Modo de reconocimiento:", "Recognition mode:"),
                ("Auto Híbrido (LED + Fuente Gráfica)", "Auto Hybrid (LED + Graphic Font)"),
                ("LED 7 Segmentos / Matriz Pabellón", "7-Segment / Dot-Matrix LED"),
                ("Fuente Gráfica Digital", "Digital Graphic Font"),
                ("Testigo Luminoso (Bonus / Flecha)", "Light Indicator (Bonus / Arrow)"),
                ("Conteo Puntos LED (Tiempos Muertos)", "LED Dot Counter (Timeouts)"),
                ("Filtro de canal de color:", "Color channel filter:"),
                ("Luminancia General", "General Luminance"),
                ("LED Rojo", "Red LED"),
                ("LED Ámbar / Amarillo", "Amber / Yellow LED"),
                ("LED Verde", "Green LED"),
                ("Blanco / Azul", "White / Blue"),
                ("Oscuro sobre Fondo Claro (Gráfico)", "Dark on Light Background (Graphic)"),
                ("Máx. Dígitos:", "Max Digits:"),
                ("  Dilatación Matriz LED:", "  LED Matrix Dilate:"),
                ("Umbral de brillo automático (adaptativo)", "Automatic adaptive brightness threshold"),
                ("Umbral manual:", "Manual thresh.:"),
                ("Inclinación 7-seg:", "7-seg slant:"),
                ("Añadir glifo actual como:", "Add current glyph as:"),
                ("Añadir al Listado", "Add to List"),
                ("MÁSCARA BINARIZADA EN VIVO", "LIVE BINARIZED MASK"),
                ("MODO APRENDIZAJE DE CARACTERES", "CHARACTER LEARNING MODE"),
                ("Captura las formas reales del marcador y corrige el valor de cualquier carácter que el OCR entienda mal.", "Capture real scoreboard glyphs and override the value of any misread character."),
                ("Auto-capturar caracteres nuevos en vivo", "Auto-capture new characters live"),
                ("Capturar Todos los Caracteres en Pantalla", "Capture All Visible Characters"),
                ("Capturar Solo del Campo Seleccionado", "Capture Selected Field Only"),
                ("Limpiar No Editados", "Clear Unedited"),
                ("Vaciar Todo", "Clear All"),
                ("LISTADO DE CARACTERES DETECTADOS / APRENDIDOS (Selecciona uno para cambiar su valor)", "DETECTED / LEARNED CHARACTERS (Select one to change its value)"),
                ("CARÁCTER", "GLYPH"),
                ("Sin selección", "None selected"),
                ("Eliminar", "Delete"),
                ("ASIGNAR / MODIFICAR VALOR EN 1 CLIC:", "ASSIGN / OVERRIDE VALUE IN 1 CLICK:"),
                ("Marcar como VACÍO / IGNORAR (guiones, puntos o ruido)", "Mark as BLANK / IGNORE (dashes, dots or noise)"),
                ("Los caracteres modificados quedan marcados en verde (✓ Manual), tienen prioridad inmediata en tiempo real y se guardan dentro del archivo de Perfil JSON.", "Overridden glyphs turn green (✓ Manual), take immediate priority in real time, and are saved inside the JSON Profile file."),
                ("CRONÓMETRO INTERNO DE SUBSEGUNDOS Y POSESIÓN", "INTERNAL SUBSECOND & SHOT CLOCK TIMER"),
                ("Generar subsegundos (décimas) con reloj interno al detectar arranque y parar al congelarse", "Interpolate subseconds (tenths) internally on clock start and lock immediately on stop"),
                ("Gestionar cuenta atrás de Posesión con reloj interno sincronizado (evita mirar décimas todo el rato)", "Run Shot Clock countdown internally in sync (avoids polling tenths continuously)"),
                ("Formatear reloj con décimas (SS.D) automáticamente cuando queda menos de 1:00", "Auto-format clock with tenths (SS.D) below 1:00"),
                ("Detectar cambio automático MM:SS → SS.D en reloj de 4 dígitos (ej. 6:10 → 51.0)", "Auto-detect MM:SS → SS.D switch on 4-digit clocks (e.g. 6:10 → 51.0)"),
                ("Formatear posesión con décimas (S.D) automáticamente por debajo de 5 segundos", "Auto-format shot clock with tenths (S.D) below 5 seconds"),
                ("Activar Bonus automáticamente cuando un equipo alcanza 5 faltas (además del testigo LED)", "Auto-enable Bonus at 5 team fouls (when physical Bonus LED ROI is disabled)"),
                ("REGLAS ANTI-SALTOS Y RESETS PERMITIDOS", "ANTI-JUMP RULES & ALLOWED RESETS"),
                ("Resets válidos de Posesión (seg):", "Valid Shot Clock resets (sec):"),
                ("Resets válidos de Cuarto (min):", "Valid Quarter resets (min):"),
                ("Frames confirmación reset / canasta:", "Reset / score confirm frames:"),
                (" (~50 ms a 60fps; paso natural -1s = 1 frame)", " (~50 ms at 60fps; natural -1s = 1 frame)"),
                ("Aceptar corrección arbitral manual si el nuevo valor permanece estable durante (ms):", "Accept manual referee correction if steady for (ms):"),
                ("VMIX GT TITLE DIRECTO — API HTTP (8088) + TCP (8099)", "DIRECT VMIX GT TITLE — HTTP API (8088) + TCP (8099)"),
                ("IP vMix:", "vMix IP:"),
                ("Puerto TCP API fijo de vMix = 8099", "Fixed vMix TCP API port = 8099"),
                ("El puerto TCP API de vMix es siempre 8099 (aunque cambies el puerto HTTP Web Controller)", "vMix TCP API port is always 8099 (even if you change the HTTP Web Controller port)"),
                ("Puerto Web Controller de vMix (ej. 8088 o 5047)", "vMix Web Controller port (e.g. 8088 or 5047)"),
                ("Buscar GT", "Scan GT"),
                ("Conecta con http://IP:HTTP/api y lista todos los GT Titles de vMix", "Connects to http://IP:HTTP/api and lists all vMix GT Titles"),
                ("Selecciona un GT Title detectado en vMix o escribe su nombre/número", "Select a discovered vMix GT Title or type its name/number"),
                ("Asigna automáticamente las variables del GT Title seleccionado", "Automatically maps fields to the selected GT Title variables"),
                ("Enviar datos en vivo por TCP 8099 (< 1 ms)", "Send live data via TCP 8099 (< 1 ms)"),
                ("Sincronizar", "Sync Now"),
                ("Bonus y Flechas por visibilidad de capa (SetTextVisible / .Source)", "Bonus & Arrows via layer visibility (SetTextVisible / .Source)"),
                ("Pulsa 'Buscar GT' para listar los títulos de vMix y sus variables.", "Click 'Scan GT' to list vMix GT Titles and their variables."),
                ("VARIABLES DEL GT TITLE (desplegable con todos los textos/imágenes del título)", "GT TITLE VARIABLES (dropdown with all text/image layers)"),
                ("Reloj:", "Clock:"),
                ("Posesión:", "Shot Clk:"),
                ("Local:", "Home:"),
                ("Visitante:", "Guest:"),
                ("Faltas L:", "H. Fouls:"),
                ("Faltas V:", "G. Fouls:"),
                ("Periodo:", "Period:"),
                ("TM Loc:", "Home TO:"),
                ("TM Vis:", "Guest TO:"),
                ("Bonus L:", "H. Bonus:"),
                ("Bonus V:", "G. Bonus:"),
                ("Flecha L:", "H. Arrow:"),
                ("Flecha V:", "G. Arrow:"),
                ("VARIABLES DEL GT TITLE SELECCIONADO", "SELECTED GT TITLE VARIABLES"),
                ("Pulsa 'Buscar GT' y selecciona un GT Title para ver todas sus variables de texto e imagen.", "Click 'Scan GT' and pick a GT Title to inspect all its text & image variables."),
                ("MONITOR EN VIVO — COMANDOS VMIX TCP API (8099)", "LIVE MONITOR — VMIX TCP API COMMANDS (8099)"),
                ("Enviar Key-Value por UDP en tiempo real (mínima latencia)", "Send real-time UDP Key-Value packets (lowest latency)"),
                ("IP Servidor CW:", "CW Server IP:"),
                ("  Puerto UDP:", "  UDP Port:"),
                ("Enviar Test", "Send Test"),
                ("Guardar archivo XML en tiempo real (lectura compartida sin bloqueo)", "Write real-time XML file (atomic lock-free reads)"),
                ("Ruta XML:", "XML Path:"),
                ("Servir también XML/KV por HTTP local puerto:", "Also serve XML/KV on local HTTP port:"),
                ("Enviar también JSON set_text (HTTP 5201):", "Also send JSON set_text (HTTP 5201):"),
                ("NOMBRES DE VARIABLES (KEY=VALUE & XML)", "VARIABLE NAMES (KEY=VALUE & XML)"),
                ("Flecha:", "Arrow:"),
                ("MONITOR EN VIVO — PAQUETE UDP KEY=VALUE (PUERTO 5105)", "LIVE MONITOR — UDP KEY=VALUE PAYLOAD (PORT 5105)"),
                ("Pausar captura de log", "Pause log capture"),
                ("Registrar TODOS los frames 50/60fps (por defecto solo cambios y bloqueos)", "Log ALL 50/60fps frames (default: changes & blocks only)"),
                ("Copiar Log", "Copy Log"),
                ("Guardar .txt", "Save .txt"),
                ("Limpiar", "Clear"),
                ("Añadir Parámetro Personalizado", "Add Custom Parameter"),
                ("Nombre visible:", "Display name:"),
                ("Clave de variable (salida):", "Variable key (output):"),
                ("Máx. puntos LED:", "Max LED dots:"),
                ("Capa vMix (opcional):", "vMix layer (optional):"),
                ("Cancelar", "Cancel"),
                ("Añadir", "Add"),
            };

            // Indexer assignment is used instead of Add, so a repeated key does not throw and the
            // later pair wins. In EnToEs this means that if two Spanish strings shared one English
            // text, only the last Spanish one would come back when switching to Spanish.
            foreach (var (es, en) in pairs)
            {
                EsToEn[es] = en;
                EnToEs[en] = es;
            }
        }

        /// <summary>Translate a single inline string programmatically.</summary>
        public static string T(string es, string en) => IsEnglish ? en : es;

        /// <summary>Localize a logical field name (Spanish key → English display).</summary>
        public static string FieldName(ScoreboardOcr.Core.Models.ScoreboardFieldType id, string fallback)
        {
            // Picks between two fixed strings per field type directly and never consults the pair
            // table. Field types without an arm return fallback unchanged in both languages, so a
            // field type added later shows fallback until it gets an arm here.
            return id switch
            {
                ScoreboardOcr.Core.Models.ScoreboardFieldType.GameClock => T("Reloj Completo", "Full Clock"),
                ScoreboardOcr.Core.Models.ScoreboardFieldType.Minutes => T("Minutos (manual)", "Minutes (manual)"),
                ScoreboardOcr.Core.Models.ScoreboardFieldType.Seconds => T("Segundos (manual)", "Seconds (manual)"),
                ScoreboardOcr.Core.Models.ScoreboardFieldType.Tenths => T("Décimas Reloj", "Clock Tenths"),
                ScoreboardOcr.Core.Models.ScoreboardFieldType.HomeScore => T("Puntos Local", "Home Score"),
                ScoreboardOcr.Core.Models.ScoreboardFieldType.AwayScore => T("Puntos Visitante", "Guest Score"),
                ScoreboardOcr.Core.Models.ScoreboardFieldType.ShotClock => T("Posesión (24s)", "Shot Clock (24s)"),
                ScoreboardOcr.Core.Models.ScoreboardFieldType.ShotClockTenths => T("Décimas Posesión", "Shot Clock Tenths"),
                ScoreboardOcr.Core.Models.ScoreboardFieldType.HomeFouls => T("Faltas Local", "Home Fouls"),
                ScoreboardOcr.Core.Models.ScoreboardFieldType.AwayFouls => T("Faltas Visitante", "Guest Fouls"),
                ScoreboardOcr.Core.Models.ScoreboardFieldType.Period => T("Periodo / Cuarto", "Period / Quarter"),
                ScoreboardOcr.Core.Models.ScoreboardFieldType.HomeTimeouts => T("T. Muertos Local", "Home Timeouts"),
                ScoreboardOcr.Core.Models.ScoreboardFieldType.AwayTimeouts => T("T. Muertos Visit.", "Guest Timeouts"),
                ScoreboardOcr.Core.Models.ScoreboardFieldType.HomeBonus => T("Bonus Local", "Home Bonus"),
                ScoreboardOcr.Core.Models.ScoreboardFieldType.AwayBonus => T("Bonus Visitante", "Guest Bonus"),
                ScoreboardOcr.Core.Models.ScoreboardFieldType.PossessionHomeArrow => T("Flecha Local", "Home Arrow"),
                ScoreboardOcr.Core.Models.ScoreboardFieldType.PossessionAwayArrow => T("Flecha Visitante", "Guest Arrow"),
                _ => fallback
            };
        }

        public static void SetLanguage(string lang)
        {
            // Only "en", in any case (for example "EN"), selects English. Null, empty, "fr" or any
            // other value selects Spanish.
            var normalized = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "es";
            // The early exit keeps a repeated call from rewriting the file or firing
            // LanguageChanged. Handlers that re-walk whole windows therefore run only on a real
            // change.
            if (string.Equals(CurrentLang, normalized, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // State is updated before saving and before the event, so any handler calling T,
            // FieldName or ApplyToLogicalTree already sees the new language. SaveLanguage swallows
            // its own failures, so the switch still takes effect in memory for this session even
            // if the file cannot be written.
            CurrentLang = normalized;
            SaveLanguage(normalized);
            LanguageChanged?.Invoke();
        }

        public static void ToggleLanguage()
        {
            // Always targets the opposite of the current value, so SetLanguage never takes its
            // early exit from this call.
            SetLanguage(IsEnglish ? "es" : "en");
        }

        /// <summary>Walk the logical tree starting at root, translating strings in-place.</summary>
        public static void ApplyToLogicalTree(DependencyObject root)
        {
            // Reference equality makes each object count once even if its type overrides Equals.
            // Some elements are reached both through a control's Content or Items and again as a
            // logical child. Without this set they would be visited twice and any loop between the
            // two paths would recurse forever.
            var visited = new HashSet<object>(ReferenceEqualityComparer.Instance);
            Walk(root, visited);
        }

        private static string TranslateExact(string text)
        {
            // Null or empty text is returned as-is, so an empty title or TextBlock is written back
            // unchanged.
            if (string.IsNullOrEmpty(text)) return text;
            // The lookup direction follows the target language: in English mode Spanish keys are
            // replaced, and any text not found passes through, including text already in English.
            // Example: "Guardar" becomes "Save" in English mode, and "Save" becomes "Guardar"
            // after switching back. Repeating the walk in the same language changes nothing
            // further, as long as no English text is also a Spanish key.
            if (IsEnglish)
            {
                return EsToEn.TryGetValue(text, out var en) ? en : text;
            }
            return EnToEs.TryGetValue(text, out var es) ? es : text;
        }

        private static void Walk(object node, HashSet<object> visited)
        {
            // Ends the walk for null nodes and for objects already seen. Strings and plain data
            // objects taken from Content or Items are also recorded here, but they match no case
            // below and have no children.
            if (node == null || !visited.Add(node))
            {
                return;
            }

            // Tooltips: only plain string tooltips are translated
            if (node is FrameworkElement fe && fe.ToolTip is string tooltip)
            {
                // Checked before the switch so every element type gets its string tooltip
                // translated, whichever case it falls into. Tooltips that hold elements are
                // neither translated nor walked.
                fe.ToolTip = TranslateExact(tooltip);
            }

            // The first matching case wins, so order matters. Window and HeaderedContentControl
            // both derive from ContentControl and must come before it. A Window only has its title
            // handled here; its content is still reached through the logical-children walk at the
            // end.
            switch (node)
            {
                // SetCurrentValue changes the shown text but keeps any binding on the property, so
                // data-bound text goes on following its source.
                case Window w:
                    w.SetCurrentValue(Window.TitleProperty, TranslateExact(w.Title));
                    break;

                case TextBlock tb:
                    // Setting Text replaces the whole text with a single string. Only a
                    // TextBlock whose complete text equals a key changes; a partial match is left
                    // untouched.
                    tb.SetCurrentValue(TextBlock.TextProperty, TranslateExact(tb.Text));
                    break;

                // Editable text boxes are skipped, so values the user typed are never replaced.
                // Only read-only boxes with non-empty text are translated.
                case TextBox tx when tx.IsReadOnly && !string.IsNullOrEmpty(tx.Text):
                    tx.Text = TranslateExact(tx.Text);
                    break;

                // Covers controls with both a header and content, such as group boxes, expanders
                // and tab items. A string header is translated directly, while an element used as
                // the header is walked.
                case HeaderedContentControl hc:
                    // Translate string header
                    if (hc.Header is string header)
                    {
                        hc.SetCurrentValue(HeaderedContentControl.HeaderProperty, TranslateExact(header));
                    }
                    else if (hc.Header is DependencyObject headerObj)
                    {
                        Walk(headerObj, visited);
                    }

                    // Translate string content
                    if (hc.Content is string content)
                    {
                        hc.SetCurrentValue(ContentControl.ContentProperty, TranslateExact(content));
                    }
                    else if (hc.Content is not null)
                    {
                        // Non-string content is walked here. If the same object is also a logical
                        // child, the visited set skips the second visit.
                        Walk(hc.Content, visited);
                    }
                    break;

                case ContentControl cc:
                    // Handles buttons, labels, check boxes and similar controls. String content is
                    // translated and element content is walked.
                    if (cc.Content is string ccContent)
                    {
                        cc.SetCurrentValue(ContentControl.ContentProperty, TranslateExact(ccContent));
                    }
                    else if (cc.Content is not null)
                    {
                        Walk(cc.Content, visited);
                    }
                    break;

                case ItemsControl ic:
                    // Each item is walked on its own, which reaches item containers such as combo
                    // box or list box items declared in markup. Plain string items match no case
                    // and keep their text.
                    foreach (var item in ic.Items)
                    {
                        Walk(item, visited);
                    }
                    break;
            }

            // Walk logical children
            if (node is DependencyObject dep)
            {
                // Logical children cover panel children and anything not reached through Content
                // or Items. Children already handled through those paths are skipped by the
                // visited set.
                foreach (var child in LogicalTreeHelper.GetChildren(dep))
                {
                    Walk(child, visited);
                }
            }
        }

        /// <summary>
        /// Called once, from CurrentLang's initializer during type initialization. Any exception
        /// while reading is swallowed and handled as if no valid saved value existed.
        /// </summary>
        private static string LoadInitialLanguage()
        {
            try
            {
                if (File.Exists(LangFilePath))
                {
                    // The saved text is trimmed and lowercased, so "EN" followed by a newline
                    // reads as "en". Any other content is ignored and the culture fallback
                    // applies.
                    var saved = File.ReadAllText(LangFilePath).Trim().ToLowerInvariant();
                    if (saved is "es" or "en")
                    {
                        return saved;
                    }
                }
            }
            catch
            {
            }

            // Fallback used when there is no valid saved value or reading failed. A Spanish UI
            // culture such as es-ES or es-MX starts in Spanish; every other culture, such as
            // de-DE, starts in English. Nothing is written here, so the file only appears after
            // the first real switch.
            var culture = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            return string.Equals(culture, "es", StringComparison.OrdinalIgnoreCase) ? "es" : "en";
        }

        private static void SaveLanguage(string lang)
        {
            try
            {
                // Creates the application folder under local application data the first time a
                // choice is saved.
                var dir = Path.GetDirectoryName(LangFilePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Overwrites the file with just "es" or "en". Any I/O error is swallowed, which
                // leaves the in-memory language set but the choice unsaved for the next start.
                File.WriteAllText(LangFilePath, lang);
            }
            catch
            {
            }
        }
    }
}
