/*
 * Draws an IMGUI window for as long as SkillTreeRuntime reports a player choosing a class. Draw
 * resets the local selection when the picking player changes or the stored class no longer exists,
 * fits and centres the window on screen, and passes DrawContents to GUI.Window. DrawContents lays
 * out a scrolling class list beside a details panel for the highlighted class. On Confirm the
 * skill tree window switches to the class tree, and the choice is sent through NetworkBridge when
 * a CardChoice instance exists, or applied locally through SkillTreeRuntime otherwise. Because it
 * makes GUI calls, Draw only works during Unity's OnGUI pass.
 */
using UnityEngine;

namespace Calvario.RoundsRpgMod
{
    /// <summary>
    /// A large first-entry window keeps the full class list and the selected class's requirements visible.
    /// Clicking an item changes only the description; pressing Confirm sends the authoritative choice.
    /// </summary>
    internal static class ClassSelectionWindow
    {
        /// <summary>
        /// Default size is 780 by 470; the position is computed on the first Draw.
        /// </summary>
        private static Rect _window = new Rect(0f, 0f, 780f, 470f);
        private static bool _positionInitialized;
        /// <summary>
        /// Starts at -1 so that the first Draw for any non-negative picker id resets the selection.
        /// </summary>
        private static int _selectionPlayerId = -1;
        /// <summary>
        /// The enum's default value may not be a registered class; the Find check in Draw replaces
        /// it with the first class.
        /// </summary>
        private static PlayerClass _selectedClass;
        private static Vector2 _classScroll;
        /// <summary>
        /// Styles are built lazily by EnsureStyles, which runs inside Draw where GUI.skin is
        /// available.
        /// </summary>
        private static GUIStyle? _classButtonStyle;
        private static GUIStyle? _descriptionTitleStyle;
        private static GUIStyle? _descriptionStyle;
        private static GUIStyle? _sectionStyle;

        internal static void Draw()
        {
            var pickerPlayerId = SkillTreeRuntime.ActiveClassPickerPlayerId;
            // Draws nothing without a picker; the empty-list check also guards the All[0] read
            // below.
            if (!pickerPlayerId.HasValue || PlayerClasses.All.Count == 0)
            {
                return;
            }

            // For example, after player 0 confirms and player 1 becomes the picker, the highlight
            // returns to the first class and the list scrolls back to the top.
            if (_selectionPlayerId != pickerPlayerId.Value || PlayerClasses.Find(_selectedClass) == null)
            {
                _selectionPlayerId = pickerPlayerId.Value;
                _selectedClass = PlayerClasses.All[0].Id;
                _classScroll = Vector2.zero;
            }

            EnsureStyles();
            // Resizes and recentres only on the first draw or when the screen becomes smaller than
            // the window, so a dragged window keeps its place. Example: on a 1280x720 screen the
            // window is 780x470 at (250, 125); on a 700-wide screen the width becomes 676 and x
            // becomes 12.
            if (!_positionInitialized || _window.width > Screen.width || _window.height > Screen.height)
            {
                _window.width = Mathf.Min(780f, Screen.width - 24f);
                _window.height = Mathf.Min(470f, Screen.height - 24f);
                _window.x = (Screen.width - _window.width) * 0.5f;
                _window.y = (Screen.height - _window.height) * 0.5f;
                _positionInitialized = true;
            }

            // GUI.Window returns the rectangle after any drag, so it is stored back to keep the
            // new position.
            _window = GUI.Window(
                238400,
                _window,
                DrawContents,
                Localization.Text("Выбор класса", "Class Selection"));
        }

        private static void DrawContents(int windowId)
        {
            // Read again because this runs as the window callback, and nothing is drawn if the
            // picker has gone.
            var pickerPlayerId = SkillTreeRuntime.ActiveClassPickerPlayerId;
            if (!pickerPlayerId.HasValue)
            {
                return;
            }

            var width = _window.width;
            var height = _window.height;
            GUI.Label(new Rect(20f, 24f, width - 160f, 28f), Localization.Text("Выбери класс", "Choose a class"), _descriptionTitleStyle);
            // Player ids are shown one-based, so id 0 appears as "Player 1".
            GUI.Label(new Rect(22f, 51f, width - 44f, 20f), Localization.Text("Игрок ", "Player ") + (pickerPlayerId.Value + 1), _sectionStyle);

            // 64 px = 54 px button + 10 px vertical margin.
            const float rowSpacing = 64f;
            var contentTop = 76f;
            // The bottom 78 px are reserved for the Confirm button, which sits 62 px above the
            // bottom edge and is 42 px tall.
            var contentBottom = height - 78f;
            // The details panel is 228 px wide at width - 250, leaving a 22 px right margin. At
            // width 780 the list spans x 22 to 512 and the details span 530 to 758.
            var listWidth = width - 290f;
            var detailsX = width - 250f;
            var listArea = new Rect(22f, contentTop, listWidth, contentBottom - contentTop);
            var detailsArea = new Rect(detailsX, contentTop, 228f, contentBottom - contentTop);
            GUI.Box(listArea, GUIContent.none);
            GUI.Box(detailsArea, GUIContent.none);

            // Content height is the larger of the visible area and count * 64, so seven classes
            // need 448 px and scroll only if the area is shorter. The 18 px taken from the width
            // leaves room for the vertical scrollbar.
            var listContent = new Rect(0f, 0f, listArea.width - 18f, Mathf.Max(listArea.height, PlayerClasses.All.Count * rowSpacing));
            _classScroll = GUI.BeginScrollView(listArea, _classScroll, listContent);
            for (var index = 0; index < PlayerClasses.All.Count; index++)
            {
                var playerClass = PlayerClasses.All[index];
                var row = new Rect(8f, 8f + index * rowSpacing, listContent.width - 16f, 54f);
                // The previous colour is restored after each row, so the tint only marks the
                // highlighted class.
                var previousColor = GUI.color;
                if (_selectedClass == playerClass.Id)
                {
                    GUI.color = new Color(0.72f, 0.9f, 1f, 1f);
                }
                if (GUI.Button(row, Localization.ClassTitle(playerClass), _classButtonStyle))
                {
                    _selectedClass = playerClass.Id;
                }
                GUI.color = previousColor;
            }
            GUI.EndScrollView();

            // Looked up after the list so that a click in this frame shows its details at once.
            var selected = PlayerClasses.Find(_selectedClass);
            GUI.Label(new Rect(detailsArea.x + 10f, detailsArea.y + 10f, detailsArea.width - 20f, 24f), Localization.Text("Описание класса", "Class description"), _descriptionTitleStyle);
            if (selected != null)
            {
                var infoTop = detailsArea.y + 43f;
                GUI.Label(new Rect(detailsArea.x + 10f, infoTop, detailsArea.width - 20f, 28f), Localization.ClassTitle(selected), _sectionStyle);
                infoTop += 34f;
                GUI.Label(new Rect(detailsArea.x + 10f, infoTop, detailsArea.width - 20f, 20f), Localization.Text("Оружие", "Weapon"), _sectionStyle);
                infoTop += 20f;
                GUI.Label(new Rect(detailsArea.x + 10f, infoTop, detailsArea.width - 20f, 78f), Localization.ClassWeapon(selected), _descriptionStyle);
                infoTop += 84f;
                GUI.Label(new Rect(detailsArea.x + 10f, infoTop, detailsArea.width - 20f, 20f), Localization.Text("Особенность", "Passive"), _sectionStyle);
                infoTop += 20f;
                // The passive text stretches to the bottom of the details panel, but is never
                // shorter than 44 px.
                GUI.Label(new Rect(detailsArea.x + 10f, infoTop, detailsArea.width - 20f, Mathf.Max(44f, detailsArea.yMax - infoTop - 10f)), Localization.ClassPassive(selected), _descriptionStyle);
            }

            var confirm = new Rect((width - 300f) * 0.5f, height - 62f, 300f, 42f);
            var previouslyEnabled = GUI.enabled;
            // Confirm is disabled when no class is found. Keeping the previous flag means a GUI
            // that was already disabled stays disabled.
            GUI.enabled = previouslyEnabled && selected != null;
            if (GUI.Button(confirm, Localization.Text("Подтвердить выбор", "Confirm selection")))
            {
                // The tree switch happens before the choice is sent, whether the network path or
                // the local path is taken.
                SkillTreeWindow.SelectClassTree();
                // When no bridge is available, the choice is applied directly through
                // SkillTreeRuntime instead.
                var bridge = CardChoice.instance != null ? NetworkBridge.Ensure(CardChoice.instance) : null;
                if (bridge != null)
                {
                    bridge.RequestClass(pickerPlayerId.Value, _selectedClass);
                }
                else
                {
                    SkillTreeRuntime.ReceiveClassChoice(pickerPlayerId.Value, _selectedClass);
                }
            }
            GUI.enabled = previouslyEnabled;
            // Only the top 22 px strip drags the window; the large width covers any window size.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 22f));
        }

        /// <summary>
        /// Each style is created once and then reused on every frame.
        /// </summary>
        private static void EnsureStyles()
        {
            if (_classButtonStyle == null)
            {
                _classButtonStyle = new GUIStyle(GUI.skin.button)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 18,
                    fontStyle = FontStyle.Bold,
                    wordWrap = true
                };
            }
            if (_descriptionTitleStyle == null)
            {
                _descriptionTitleStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 18,
                    fontStyle = FontStyle.Bold,
                    wordWrap = true
                };
            }
            if (_descriptionStyle == null)
            {
                _descriptionStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperLeft,
                    fontSize = 13,
                    wordWrap = true
                };
            }
            if (_sectionStyle == null)
            {
                _sectionStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleLeft,
                    fontSize = 14,
                    fontStyle = FontStyle.Bold,
                    wordWrap = true
                };
            }
        }
    }
}
