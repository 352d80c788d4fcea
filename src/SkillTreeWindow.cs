/*
 * Draws the skill tree as a Unity IMGUI window for the player whose shop is open, and a waiting
 * notice while other players are still picking. Draw is the entry point for each GUI pass: it
 * sizes the window and hands DrawContents to GUI.Window, which draws the tabs and then the general
 * diamond graph, the warrior graph, or a scrolling list for other classes. Both graphs share
 * static pan, clip and selection state. HandleGraphPan must run before any node is drawn so that
 * drags on empty space are taken first. Purchases, element choices and finishing go through the
 * network bridge when one exists, and otherwise straight to SkillTreeRuntime.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Calvario.RoundsRpgMod
{
    internal static class SkillTreeWindow
    {
        /// <summary>
        /// Stays false until Draw first sizes and centers the window. After that the window keeps
        /// the position the user dragged it to, unless it no longer fits the screen.
        /// </summary>
        private static bool _positionInitialized;
        /// <summary>
        /// Window rectangle in screen pixels. GUI.Window returns it each pass with any drag
        /// applied, and Draw stores the result here.
        /// </summary>
        private static Rect _window = new Rect(0f, 0f, 920f, 780f);

        /// <summary>
        /// Tab currently shown. It is static, so it persists across shops and players until a tab
        /// button or SelectClassTree changes it.
        /// </summary>
        private static UpgradeTree _selectedTree = UpgradeTree.General;
        private static Vector2 _generalPan;
        /// <summary>
        /// Shared pan state machine used by HandleGraphPan for both graphs. _panGraphId records
        /// which graph owns the current press, so a press on one graph does not move the other. The
        /// press position and starting offset let the offset be recomputed as an absolute delta
        /// rather than accumulated per event.
        /// </summary>
        private static bool _panCandidate;
        private static bool _isPanning;
        private static int _panGraphId;
        private static int _panControlId;
        private static Vector2 _panPressPosition;
        private static Vector2 _panStartOffset;
        /// <summary>
        /// Graph-local clip bounds set by BeginGraphClip. DrawConnection trims lines to these
        /// bounds only while _graphClipActive is true.
        /// </summary>
        private static Rect _graphClipRect;
        private static bool _graphClipActive;
        /// <summary>
        /// Selected node ids start on specific catalog entries. If an id is not found in the
        /// catalog, the matching details panel simply draws nothing.
        /// </summary>
        private static string _selectedGeneralNodeId = "health_growth";
        private static string _selectedWarriorNodeId = "warrior_core_damage";
        /// <summary>
        /// Initial warrior pan, in graph-local pixels, added to the graph center.
        /// </summary>
        private static Vector2 _warriorPan = new Vector2(0f, 13f);
        private static Vector2 _classScroll;
        /// <summary>
        /// Lazily created by EnsureTexturesAndStyles. The textures are tinted through GUI.color
        /// when drawn, so one white texture serves every color.
        /// </summary>
        private static Texture2D _whiteTexture;
        private static Texture2D _circleTexture;
        private static Texture2D _diamondTexture;
        private static GUIStyle _centerLabelStyle;
        private static GUIStyle _smallLabelStyle;
        private static GUIStyle _priceLabelStyle;

        /// <summary>
        /// Switches the window to the class tab. It only changes the tab and does not open the
        /// shop.
        /// </summary>
        internal static void SelectClassTree()
        {
            _selectedTree = UpgradeTree.Class;
        }

        internal static void Draw()
        {
            // The waiting notice appears only while a pick is running and neither this shop nor
            // the class picker is open. The two windows therefore never overlap.
            if (SkillTreeRuntime.IsPickActive && !SkillTreeRuntime.ActiveShopPlayerId.HasValue && !SkillTreeRuntime.ActiveClassPickerPlayerId.HasValue)
            {
                DrawActivePickerNotice();
            }
            if (!SkillTreeRuntime.ActiveShopPlayerId.HasValue) return;
            EnsureTexturesAndStyles();
            // Resizes and recenters on first use and whenever the screen has shrunk below the
            // window. For example, an 800x600 screen gives a 776x576 window at (12, 12), which
            // keeps a 12 px margin on every side.
            if (!_positionInitialized || _window.width > Screen.width || _window.height > Screen.height)
            {
                _window.width = Mathf.Min(920f, Screen.width - 24f);
                _window.height = Mathf.Min(780f, Screen.height - 24f);
                _window.x = (Screen.width - _window.width) * 0.5f;
                _window.y = (Screen.height - _window.height) * 0.5f;
                _positionInitialized = true;
            }

            // GUI.Window invokes DrawContents with coordinates relative to the window. It returns
            // the rectangle moved by GUI.DragWindow, and that result must be stored back for
            // dragging to persist.
            _window = GUI.Window(238401, _window, DrawContents, Localization.Text("Древо прокачки", "Skill Tree"));
        }

        private static void DrawActivePickerNotice()
        {
            // Box up to 560 px wide, centered horizontally, 18 px from the top. Its height grows
            // to fit the wrapped list of names, with a minimum of 38 px.
            float width = Mathf.Min(560f, Screen.width - 24f);
            float left = (Screen.width - width) * 0.5f;
            // The names come from the runtime's list of players still picking. Each id is turned
            // into a nickname or a numbered fallback.
            string names = string.Join(", ", SkillTreeRuntime.PlayersStillPicking.Select(PlayerDisplayName).ToArray());
            string text = Localization.Text("Ждём завершения прокачки", "Waiting for upgrades") + "\n" + names;
            GUIStyle style = new GUIStyle(GUI.skin.box) { wordWrap = true };
            float height = Mathf.Max(38f, style.CalcHeight(new GUIContent(text), width));
            GUI.Box(new Rect(left, 18f, width, height), text, style);
        }

        private static string PlayerDisplayName(int playerId)
        {
            Player player = SkillTreeRuntime.FindPlayer(playerId);
            // Each link in the chain is checked with Unity's object truthiness, so a missing or
            // destroyed player, data or view falls through to the fallback. A blank nickname does
            // too.
            if (player && player.data && player.data.view && player.data.view.Owner != null && !string.IsNullOrWhiteSpace(player.data.view.Owner.NickName))
                return player.data.view.Owner.NickName;
            // The fallback numbers players from one: id 0 is shown as "Player 1".
            return Localization.Text("Игрок ", "Player ") + (playerId + 1);
        }

        private static void DrawContents(int windowId)
        {
            // The shop can close between Draw and this callback, so the active id is checked again
            // before being read.
            if (!SkillTreeRuntime.ActiveShopPlayerId.HasValue) return;
            int playerId = SkillTreeRuntime.ActiveShopPlayerId.Value;
            PlayerProgress progress = SkillTreeRuntime.GetProgress(playerId);
            PlayerClassInfo info = PlayerClasses.Find(progress.SelectedClass);

            // Header strip, 74 px tall below the title bar, holding the player/class/points line,
            // a hint and the two tab buttons. The graphs start at y 105, just below it.
            GUILayout.BeginArea(new Rect(18f, 24f, _window.width - 36f, 74f));
            GUILayout.Label(string.Format(
                "{0}  |  {1}: {2}  |  {3}: {4}",
                PlayerDisplayName(playerId),
                Localization.Text("Класс", "Class"),
                Localization.ClassTitle(info),
                Localization.Text("Очки", "Points"),
                progress.Points
            ), GUILayout.ExpandWidth(true));
            GUILayout.Label(Localization.Text("Общие и классовые навыки тратят одни очки. X — выход без траты; ЛКМ — перетаскивание.", "General and class skills share points. X exits without spending; drag with the left mouse button."));
            GUILayout.BeginHorizontal();
            DrawTreeTab(Localization.Text("Общие характеристики", "General skills"), UpgradeTree.General);
            DrawTreeTab(Localization.Text("Навыки: ", "Skills: ") + Localization.ClassTitle(info), UpgradeTree.Class);
            GUILayout.EndHorizontal();
            GUILayout.EndArea();

            // Only one tree is drawn per pass. The class tab further splits into the warrior graph
            // or the generic list inside DrawClassTree.
            if (_selectedTree == UpgradeTree.General)
                DrawGeneralGraph(playerId, progress);
            else
                DrawClassTree(playerId, progress);

            // Only the top 22 px act as a drag handle. Clicks elsewhere stay with the graph's own
            // panning and node clicks.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 22f));
        }

        private static void DrawTreeTab(string label, UpgradeTree tree)
        {
            Color previous = GUI.color;
            // The active tab gets a light blue tint. The previous GUI.color is restored afterward
            // so later controls are not tinted.
            if (_selectedTree == tree)
                GUI.color = new Color(0.78f, 0.9f, 1f);
            if (GUILayout.Button(label, GUILayout.Height(30f)))
                _selectedTree = tree;
            GUI.color = previous;
        }

        private static void DrawGeneralGraph(int playerId, PlayerProgress progress)
        {
            // The graph fills the window between the header (y 105) and the 90 px details box,
            // which starts at height - 100. This leaves a 5 px gap. The window 920x780 gives a
            // 884x570 graph.
            Rect graph = new Rect(18f, 105f, _window.width - 36f, _window.height - 210f);
            // Panning must be handled in window coordinates before BeginGroup switches to
            // graph-local ones. It also has to run before the nodes, so a press on empty space is
            // consumed and never reaches a diamond.
            HandleGraphPan(graph, 238402, ref _generalPan);
            // Spacing and node sizes shrink together with the graph. At full size (884x570) fit is
            // 1. With a graph 366 px tall, fit is 366/570 ≈ 0.64, nodeScale ≈ 0.57, and vertical
            // spacing is 0.9 × fit.
            float fit = GeneralFitScale(graph);
            float nodeScale = GeneralNodeScale(graph);
            float spacingX = fit;
            float spacingY = fit * 0.9f;
            GUI.BeginGroup(graph);
            // Connection lines are clipped by hand, because the rotated quads DrawConnection uses
            // would otherwise spill past the group edge.
            BeginGraphClip(graph);
            // Catalog GraphX/GraphY are offsets from this center. Panning moves the center, and
            // every node, line and hit test follows it.
            Vector2 center = new Vector2(graph.width * 0.5f + _generalPan.x, graph.height * 0.5f + _generalPan.y);
            // Lines are drawn before the diamonds so the nodes cover their endpoints.
            DrawConnections(center, spacingX, spacingY);

            float centerSize = 48f * nodeScale;
            // The gray center diamond is the "X" exit. Clicking it finishes the pick without
            // buying anything.
            if (DrawDiamond(center, centerSize, new Color(0.52f, 0.55f, 0.59f), true))
                FinishPick(playerId);
            // The "×" glyph is sized with nodeScale so it stays centered on the scaled diamond.
            GUI.Label(new Rect(center.x - 14f * nodeScale, center.y - 14f * nodeScale, 28f * nodeScale, 28f * nodeScale), "×", _centerLabelStyle);

            foreach (UpgradeNode node in UpgradeCatalog.General)
            {
                Vector2 position = center + new Vector2(node.GraphX * spacingX, node.GraphY * spacingY);
                bool unlocked = IsUnlocked(progress, node);
                Color nodeColor = CategoryColor(node.Category);
                // Locked nodes are blended 55% toward gray but stay clickable, so their
                // requirements can still be read in the details panel.
                if (!unlocked) nodeColor = Color.Lerp(nodeColor, Color.gray, 0.55f);
                float nodeSize = GeneralNodeBaseSize(node) * nodeScale;
                // Clicking only selects a node. Buying happens through the button in the details
                // panel drawn after the group closes.
                if (DrawDiamond(position, nodeSize, nodeColor, node.Id == _selectedGeneralNodeId))
                    _selectedGeneralNodeId = node.Id;
                // The cost orb sits on the node's center, above the diamond.
                DrawCostOrb(position, 20f * nodeScale, node.Cost);
            }
            EndGraphClip();
            GUI.EndGroup();
            // Drawn outside the group and clip so it uses window coordinates below the graph.
            DrawGeneralNodeDetails(playerId, progress);
        }

        private static void DrawConnections(Vector2 center, float scaleX, float scaleY)
        {
            // Four fixed 76-unit spokes from the center give each category a colored trunk, scaled
            // by the same spacing as the nodes.
            DrawConnection(center, center + new Vector2(0f, -76f * scaleY), CategoryColor(UpgradeCategory.Health));
            DrawConnection(center, center + new Vector2(-76f * scaleX, 0f), CategoryColor(UpgradeCategory.Attack));
            DrawConnection(center, center + new Vector2(0f, 76f * scaleY), CategoryColor(UpgradeCategory.Defense));
            DrawConnection(center, center + new Vector2(76f * scaleX, 0f), CategoryColor(UpgradeCategory.Mobility));
            // A line is drawn from each existing prerequisite to its node, up to three per node.
            // Each line takes the child node's category color.
            foreach (UpgradeNode node in UpgradeCatalog.General)
            {
                DrawPrerequisiteConnection(center, scaleX, scaleY, node, node.PrerequisiteId);
                DrawPrerequisiteConnection(center, scaleX, scaleY, node, node.SecondaryPrerequisiteId);
                DrawPrerequisiteConnection(center, scaleX, scaleY, node, node.ThirdPrerequisiteId);
            }
        }

        private static void DrawPrerequisiteConnection(Vector2 center, float scaleX, float scaleY, UpgradeNode node, string prerequisiteId)
        {
            // A null id means that prerequisite slot is unused. A missing catalog entry is skipped
            // rather than drawn toward the origin.
            if (prerequisiteId == null) return;
            UpgradeNode parent = UpgradeCatalog.Find(UpgradeTree.General, PlayerClass.None, prerequisiteId);
            if (parent == null) return;
            Vector2 start = center + new Vector2(parent.GraphX * scaleX, parent.GraphY * scaleY);
            Vector2 end = center + new Vector2(node.GraphX * scaleX, node.GraphY * scaleY);
            DrawConnection(start, end, CategoryColor(node.Category));
        }

        private static void DrawConnection(Vector2 start, Vector2 end, Color color)
        {
            // Clipping rewrites start and end in place. A line lying wholly outside the graph is
            // dropped before any drawing state changes.
            if (_graphClipActive && !ClipLineToGraph(ref start, ref end)) return;
            Vector2 delta = end - start;
            // Segments shorter than 1 px are skipped, since they would give a degenerate rotation.
            if (delta.sqrMagnitude < 1f) return;
            Matrix4x4 previousMatrix = GUI.matrix;
            Color previousColor = GUI.color;
            GUI.color = new Color(color.r, color.g, color.b, 0.32f);
            // A 3 px tall white strip, its length equal to the segment's, is rotated about the
            // start point to the segment's angle. Its alpha is fixed at 0.32 so overlapping lines
            // stay readable.
            GUIUtility.RotateAroundPivot(Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg, start);
            GUI.DrawTexture(new Rect(start.x, start.y - 1.5f, delta.magnitude, 3f), _whiteTexture);
            // The matrix and color must be restored, or the rotation would apply to every control
            // drawn after this.
            GUI.matrix = previousMatrix;
            GUI.color = previousColor;
        }

        private static void BeginGraphClip(Rect graph)
        {
            // The rectangle is stored in group-local coordinates because lines are drawn after
            // GUI.BeginGroup.
            _graphClipRect = new Rect(0f, 0f, graph.width, graph.height);
            _graphClipActive = true;
        }

        private static void EndGraphClip()
        {
            _graphClipActive = false;
        }

        /// <summary>
        /// This is Liang–Barsky clipping against the graph rectangle inset by 2 px. The segment is
        /// treated as start + t·delta for t from 0 to 1. Each edge narrows the [entering, leaving]
        /// interval, and the line is rejected as soon as the interval becomes empty.
        /// </summary>
        private static bool ClipLineToGraph(ref Vector2 start, ref Vector2 end)
        {
            const float margin = 2f;
            float left = _graphClipRect.xMin + margin;
            float right = _graphClipRect.xMax - margin;
            float top = _graphClipRect.yMin + margin;
            float bottom = _graphClipRect.yMax - margin;
            Vector2 delta = end - start;
            float entering = 0f;
            float leaving = 1f;
            if (!ClipTest(-delta.x, start.x - left, ref entering, ref leaving)) return false;
            if (!ClipTest(delta.x, right - start.x, ref entering, ref leaving)) return false;
            if (!ClipTest(-delta.y, start.y - top, ref entering, ref leaving)) return false;
            if (!ClipTest(delta.y, bottom - start.y, ref entering, ref leaving)) return false;
            // The original start is kept because start is overwritten before end is computed from
            // it. For example, a line from x −50 to 150 with left edge 2 enters at t = 0.26 and
            // begins at x 2.
            Vector2 originalStart = start;
            start = originalStart + delta * entering;
            end = originalStart + delta * leaving;
            return true;
        }

        /// <summary>
        /// p is the edge's rate of change along the line and q is the distance of the start inside
        /// that edge. If p is near zero the line runs parallel to the edge, and it survives only if
        /// the start is inside (q ≥ 0).
        /// </summary>
        private static bool ClipTest(float p, float q, ref float t0, ref float t1)
        {
            if (Mathf.Abs(p) < 0.0001f)
                return q >= 0f;
            float r = q / p;
            // A negative p means the line is entering through this edge, which raises t0. A
            // positive p means it is leaving, which lowers t1. Crossing t1 or t0 means no part of
            // the segment is visible.
            if (p < 0f)
            {
                if (r > t1) return false;
                if (r > t0) t0 = r;
            }
            else
            {
                if (r < t0) return false;
                if (r < t1) t1 = r;
            }
            return true;
        }

        private static bool DrawDiamond(Vector2 center, float size, Color color, bool selected)
        {
            // Control ids depend on call order, so diamonds must be drawn in the same order in
            // every event (catalog order here). Otherwise press and release would land on
            // different ids.
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Event.current;
            bool inside = InsideDiamond(e.mousePosition, center, size);
            bool clicked = false;
            // Pressing inside takes hot control, so the release is routed back to this id even if
            // the cursor moves off.
            if (e.type == EventType.MouseDown && e.button == 0 && inside)
            {
                GUIUtility.hotControl = id;
                GUIUtility.keyboardControl = 0;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && e.button == 0 && GUIUtility.hotControl == id)
            {
                // A click counts only if the button is released inside the same diamond it was
                // pressed on. Panning can take hot control away mid-drag, and then the release no
                // longer matches and no click fires.
                clicked = inside;
                GUIUtility.hotControl = 0;
                e.Use();
            }
            else if (e.type == EventType.MouseDrag && GUIUtility.hotControl == id)
            {
                e.Use();
            }
            // A selected node draws a white diamond 8 px larger behind itself, which shows as an
            // outline.
            if (selected)
                DrawDiamondTexture(center, size + 8f, Color.white);
            Color finalColor = color;
            // A pressed diamond darkens by 18% and a hovered one lightens by 12%.
            if (GUIUtility.hotControl == id)
                finalColor = Color.Lerp(color, Color.black, 0.18f);
            else if (inside)
                finalColor = Color.Lerp(color, Color.white, 0.12f);
            DrawDiamondTexture(center, size, finalColor);
            return clicked;
        }

        private static void DrawDiamondTexture(Vector2 center, float size, Color color)
        {
            Color old = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(new Rect(center.x - size * 0.5f, center.y - size * 0.5f, size, size), _diamondTexture);
            GUI.color = old;
        }

        /// <summary>
        /// Circle tinted by cost tier with the number on top in white. The label is nudged slightly
        /// up from exact center.
        /// </summary>
        private static void DrawCostOrb(Vector2 center, float size, int cost)
        {
            Color old = GUI.color;
            GUI.color = CostColor(cost);
            GUI.DrawTexture(new Rect(center.x - size * 0.5f, center.y - size * 0.5f, size, size), _circleTexture);
            GUI.color = Color.white;
            GUI.Label(new Rect(center.x - size * 0.5f, center.y - size * 0.48f, size, size), cost.ToString(), _priceLabelStyle);
            GUI.color = old;
        }

        private static void DrawGeneralNodeDetails(int playerId, PlayerProgress progress)
        {
            // The details panel only shows a node that resolves in the general catalog. An unknown
            // selected id leaves the panel blank.
            UpgradeNode node = UpgradeCatalog.Find(UpgradeTree.General, PlayerClass.None, _selectedGeneralNodeId);
            if (node == null) return;
            Rect box = new Rect(18f, _window.height - 100f, _window.width - 36f, 90f);
            GUI.Box(box, GUIContent.none);
            // The header shows the node's title and its level out of the maximum. Text columns
            // stop 200 px short of the right edge to leave room for the button or requirement
            // text.
            GUI.Label(new Rect(box.x + 12f, box.y + 4f, box.width - 200f, 20f), string.Format("{0}  —  {1}/{2}", Localization.NodeTitle(node), progress.GetLevel(UpgradeTree.General, node.Id), node.MaxLevel));
            GUI.Label(new Rect(box.x + 12f, box.y + 25f, box.width - 200f, 32f), Localization.NodeDescription(node));
            GUI.Label(new Rect(box.x + 12f, box.y + 60f, box.width - 200f, 20f), CurrentBonusText(node, progress.GetLevel(UpgradeTree.General, node.Id)));
            // Locked nodes show their requirements instead of a buy button, so a purchase can only
            // be requested for an unlocked node.
            if (!IsUnlocked(progress, node))
            {
                GUI.Label(new Rect(box.x + box.width - 190f, box.y + 5f, 176f, 76f), Localization.Text("Нужно: ", "Requires: ") + PrerequisiteSummary(node, PlayerClass.None));
            }
            else if (GUI.Button(new Rect(box.x + box.width - 166f, box.y + 25f, 150f, 42f), Localization.Text("Купить · ", "Buy · ") + node.Cost))
            {
                // The button asks for the purchase. The new level appears once progress changes,
                // on a later GUI pass.
                RequestPurchase(playerId, node);
            }
        }

        private static void DrawClassTree(int playerId, PlayerProgress progress)
        {
            // Only the warrior class has a graph layout. Every other class gets the scrolling list
            // below.
            if (progress.SelectedClass == PlayerClass.Warrior)
            {
                DrawWarriorGraph(playerId, progress);
                return;
            }
            // List area from below the tabs down to just above the 42 px Done button.
            GUILayout.BeginArea(new Rect(18f, 106f, _window.width - 36f, _window.height - 174f));
            PlayerClassInfo info = PlayerClasses.Find(progress.SelectedClass);
            GUILayout.Label(string.Format("{0}: {1}  |  {2}", Localization.Text("Очки", "Points"), progress.Points, Localization.ClassTitle(info)));
            GUILayout.Label(Localization.Text("Классовое дерево личное. Общее дерево и классовые навыки тратят одни очки.", "Class progress is personal. General and class skills use the same points."));
            // The scroll position is static, so it is kept when switching tabs or reopening the
            // shop.
            _classScroll = GUILayout.BeginScrollView(_classScroll, GUILayout.ExpandHeight(true));
            DrawClassLoadout(playerId, progress);
            foreach (UpgradeNode node in UpgradeCatalog.ForTree(UpgradeTree.Class, progress.SelectedClass))
                DrawClassNode(playerId, progress, node);
            GUILayout.EndScrollView();
            GUILayout.EndArea();
            if (GUI.Button(new Rect(18f, _window.height - 58f, _window.width - 36f, 42f), Localization.Text("Готово — сохранить остаток очков и продолжить", "Done — keep remaining points and continue")))
                FinishPick(playerId);
        }

        /// <summary>
        /// Two-stage drag. A press inside the graph records a candidate. On empty space panning
        /// starts at once and the event is consumed. On a node the press is left for the diamond,
        /// and panning starts only after the pointer moves 5 px (squared distance 25). At that
        /// point hot control is taken, which cancels the node's click.
        /// </summary>
        private static void HandleGraphPan(Rect graph, int graphId, ref Vector2 offset)
        {
            Event e = Event.current;
            // The id is hinted by graphId and requested before any diamond id. This keeps it
            // stable across events as long as the call order stays the same.
            int controlId = GUIUtility.GetControlID(graphId, FocusType.Passive);
            if (e.type == EventType.MouseDown && e.button == 0 && graph.Contains(e.mousePosition))
            {
                _panCandidate = true;
                _isPanning = false;
                _panGraphId = graphId;
                _panControlId = controlId;
                _panPressPosition = e.mousePosition;
                _panStartOffset = offset;
                if (!IsOverGraphNode(graph, graphId, e.mousePosition))
                {
                    _isPanning = true;
                    GUIUtility.hotControl = controlId;
                    GUIUtility.keyboardControl = 0;
                    e.Use();
                }
            }

            // Drag and release events are ignored unless this graph owns the current press.
            if (!_panCandidate || _panGraphId != graphId) return;
            if (e.type == EventType.MouseDrag && e.button == 0)
            {
                Vector2 delta = e.mousePosition - _panPressPosition;
                if (!_isPanning && delta.sqrMagnitude >= 25f)
                {
                    _isPanning = true;
                    GUIUtility.hotControl = _panControlId;
                    GUIUtility.keyboardControl = 0;
                }
                if (_isPanning)
                {
                    // The offset is recomputed from the press point, not accumulated. For example,
                    // a start of (0, 13) dragged by (40, −10) gives (40, 3).
                    offset = _panStartOffset + delta;
                    GUI.changed = true;
                    e.Use();
                }
            }
            else if (e.type == EventType.MouseUp && e.button == 0)
            {
                if (_isPanning)
                {
                    // The release sets the final offset from its own position, so a last movement
                    // with no drag event is not lost.
                    offset = _panStartOffset + e.mousePosition - _panPressPosition;
                    if (GUIUtility.hotControl == _panControlId) GUIUtility.hotControl = 0;
                    GUI.changed = true;
                    e.Use();
                }
                // The state is reset on any left release, including after a press on a node that
                // never turned into a pan.
                _panCandidate = false;
                _isPanning = false;
                _panGraphId = 0;
            }
        }

        /// <summary>
        /// Repeats the layout math of DrawGeneralGraph and DrawWarriorGraph (center, spacing, node
        /// sizes) in graph-local coordinates, so it can be evaluated before anything is drawn. Any
        /// change to the positions or sizes there must be mirrored here, or presses would pan
        /// instead of clicking.
        /// </summary>
        private static bool IsOverGraphNode(Rect graph, int graphId, Vector2 windowPoint)
        {
            // The press arrives in window coordinates, so the graph origin is subtracted to match
            // the group-local layout.
            Vector2 point = windowPoint - graph.position;
            Vector2 center = new Vector2(graph.width * 0.5f, graph.height * 0.5f) + (graphId == 238402 ? _generalPan : _warriorPan);
            float size = graphId == 238402
                ? 48f * GeneralNodeScale(graph)
                : 42f * Mathf.Min(1f, Mathf.Min(graph.width / 850f, graph.height / 500f));
            if (InsideDiamond(point, center, size))
                return true;

            if (graphId == 238402)
            {
                float nodeScale = GeneralNodeScale(graph);
                float spacingX = GeneralFitScale(graph);
                float spacingY = GeneralFitScale(graph) * 0.9f;
                foreach (UpgradeNode node in UpgradeCatalog.General)
                {
                    Vector2 position = center + new Vector2(node.GraphX * spacingX, node.GraphY * spacingY);
                    if (InsideDiamond(point, position, GeneralNodeBaseSize(node) * nodeScale))
                        return true;
                }
            }
            else
            {
                float fit = Mathf.Min(1f, Mathf.Min(graph.width / 850f, graph.height / 500f));
                foreach (UpgradeNode node in UpgradeCatalog.ForClass(PlayerClass.Warrior))
                {
                    // Uses the warrior spacing: 1.04 × fit horizontally and fit vertically.
                    Vector2 position = center + new Vector2(node.GraphX * fit * 1.04f, node.GraphY * fit);
                    // Subclass nodes are drawn as 136x58 buttons, so they are tested as rectangles
                    // rather than diamonds.
                    if (node.Effect == UpgradeEffect.WarriorSubclass)
                    {
                        Rect buttonRect = new Rect(position.x - 68f * fit, position.y - 29f * fit, 136f * fit, 58f * fit);
                        if (buttonRect.Contains(point))
                            return true;
                    }
                    else if (InsideDiamond(point, position, (node.MaxLevel == 1 ? 54f : 50f) * fit))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static float GeneralFitScale(Rect graph)
        {
            // Scale factor capped at 1 so the graph never enlarges. It shrinks by whichever of
            // width (against 884) or height (against 570) is tighter. A 600x570 graph gives
            // 600/884 ≈ 0.68.
            return Mathf.Min(1f, Mathf.Min(graph.width / 884f, graph.height / 570f));
        }

        private static float GeneralNodeScale(Rect graph)
        {
            // Nodes shrink a little more than the spacing between them (88% of it), which leaves
            // gaps between diamonds.
            return GeneralFitScale(graph) * 0.88f;
        }

        private static bool InsideDiamond(Vector2 point, Vector2 center, float size)
        {
            // Manhattan-distance test: the point counts as inside when |dx| + |dy| ≤ size ×
            // 0.7072. For a 48 px node that limit is about 33.9 px.
            return (Mathf.Abs(point.x - center.x) + Mathf.Abs(point.y - center.y)) <= size * 0.7072f;
        }

        private static float GeneralNodeBaseSize(UpgradeNode node)
        {
            // Specific nodes get enlarged diamonds by id within their category. Any other node is
            // 48 px.
            if (node.Category == UpgradeCategory.Health)
            {
                if (node.Id == "health_extra_life") return 64f;
                if (node.Id == "health_parasite" || node.Id == "health_standing_regen") return 58f;
                return 48f;
            }
            if (node.Category == UpgradeCategory.Defense)
            {
                if (node.Id == "defense_aegis") return 82f;
                if (node.Id == "defense_bulwark" || node.Id == "defense_damage_over_time") return 72f;
                return 48f;
            }
            if (node.Id == "attack_rapid_fire" || node.Id == "attack_homing") return 62f;
            if (node.Id == "attack_bounce_mastery") return 76f;
            // Other nodes grow from 48 to 54 px while selected. IsOverGraphNode calls this same
            // method, so the hit area grows with them.
            return node.Id == _selectedGeneralNodeId ? 54f : 48f;
        }

        private static void DrawWarriorGraph(int playerId, PlayerProgress progress)
        {
            // Same rectangle as the general graph, but with its own pan id and offset. fit is
            // measured against 850x500, and horizontal spacing is widened by 4%.
            Rect graph = new Rect(18f, 105f, _window.width - 36f, _window.height - 210f);
            HandleGraphPan(graph, 238403, ref _warriorPan);
            float fit = Mathf.Min(1f, Mathf.Min(graph.width / 850f, graph.height / 500f));
            float spacingX = fit * 1.04f;
            float spacingY = fit;
            GUI.BeginGroup(graph);
            BeginGraphClip(graph);
            Vector2 center = new Vector2(graph.width * 0.5f + _warriorPan.x, graph.height * 0.5f + _warriorPan.y);
            Color orange = new Color(1f, 0.57f, 0.2f);
            // Fixed orange spokes, one up and three down toward the three subclass columns, drawn
            // before the prerequisite lines and nodes.
            DrawConnection(center, center + new Vector2(0f, -48f * spacingY), orange);
            DrawConnection(center, center + new Vector2(-320f * spacingX, 90f * spacingY), orange);
            DrawConnection(center, center + new Vector2(0f, 90f * spacingY), orange);
            DrawConnection(center, center + new Vector2(320f * spacingX, 90f * spacingY), orange);
            foreach (UpgradeNode node in UpgradeCatalog.ForClass(PlayerClass.Warrior))
            {
                DrawWarriorPrerequisiteConnection(center, spacingX, spacingY, progress, node, node.PrerequisiteId);
                DrawWarriorPrerequisiteConnection(center, spacingX, spacingY, progress, node, node.SecondaryPrerequisiteId);
                DrawWarriorPrerequisiteConnection(center, spacingX, spacingY, progress, node, node.ThirdPrerequisiteId);
            }
            float centerSize = 42f * fit;
            if (DrawDiamond(center, centerSize, new Color(0.52f, 0.55f, 0.59f), true))
                FinishPick(playerId);
            // The "×" label keeps a fixed 28 px size here, while the center diamond scales with
            // fit.
            GUI.Label(new Rect(center.x - 14f, center.y - 14f, 28f, 28f), "×", _centerLabelStyle);
            foreach (UpgradeNode node in UpgradeCatalog.ForClass(PlayerClass.Warrior))
            {
                Vector2 position = center + new Vector2(node.GraphX * spacingX, node.GraphY * spacingY);
                bool unlocked = IsUnlocked(progress, node);
                // Nodes in a blocked branch or with unmet prerequisites are blended 62% toward
                // gray.
                Color nodeColor = IsBlockedWarriorBranch(progress, node) || !unlocked ? Color.Lerp(orange, Color.gray, 0.62f) : orange;
                bool selected = node.Id == _selectedWarriorNodeId;
                // Subclass choices are box-styled buttons. Clicking one selects it for the details
                // panel; choosing it happens through the buy button there.
                if (node.Effect == UpgradeEffect.WarriorSubclass)
                {
                    float width = 136f * fit;
                    float height = 58f * fit;
                    Rect buttonRect = new Rect(position.x - width * 0.5f, position.y - height * 0.5f, width, height);
                    if (selected)
                        DrawRectangleOutline(buttonRect, 3f * fit, Color.white);
                    Color old = GUI.color;
                    GUI.color = nodeColor;
                    if (GUI.Button(buttonRect, GUIContent.none, GUI.skin.box))
                        _selectedWarriorNodeId = node.Id;
                    GUI.color = old;
                    GUI.Label(new Rect(buttonRect.x + 3f, buttonRect.y + 3f, buttonRect.width - 6f, buttonRect.height - 6f), Localization.NodeTitle(node), _smallLabelStyle);
                    // The cost orb sits at the button's top-right corner.
                    DrawCostOrb(new Vector2(buttonRect.xMax + 8f * fit, buttonRect.y - 3f * fit), 18f * fit, node.Cost);
                }
                else
                {
                    // Single-level nodes are drawn slightly larger (54 vs 50). IsOverGraphNode
                    // uses the same sizes.
                    float size = (node.MaxLevel == 1 ? 54f : 50f) * fit;
                    if (DrawDiamond(position, size, nodeColor, selected))
                        _selectedWarriorNodeId = node.Id;
                    // A short label fits inside the diamond, and the cost orb sits at its
                    // upper-right edge.
                    GUI.Label(new Rect(position.x - 36f * fit, position.y - 13f * fit, 72f * fit, 27f * fit), WarriorNodeShortLabel(node), _smallLabelStyle);
                    DrawCostOrb(new Vector2(position.x + size * 0.52f, position.y - size * 0.52f), 17f * fit, node.Cost);
                }
            }
            EndGraphClip();
            GUI.EndGroup();
            DrawWarriorNodeDetails(playerId, progress);
        }

        /// <summary>
        /// Compact in-diamond captions for known warrior node ids. Any other id falls back to the
        /// full localized title.
        /// </summary>
        private static string WarriorNodeShortLabel(UpgradeNode node)
        {
            switch (node.Id)
            {
                case "warrior_core_damage": return Localization.Text("+5% урон", "+5% damage");
                case "warrior_core_sword_size":
                case "warrior_standard_size":
                case "warrior_heavy_size": return Localization.Text("+размер меча", "+sword size");
                case "warrior_core_rotation": return Localization.Text("+следование\nза мышью", "+mouse\nfollow speed");
                case "warrior_standard_damage":
                case "warrior_common_damage": return Localization.Text("+10% урон", "+10% damage");
                case "warrior_common_movement": return Localization.Text("+5% бег", "+5% speed");
                case "warrior_lunge": return Localization.Text("Выпад", "Lunge");
                case "warrior_slow": return Localization.Text("Замедление", "Slow");
                case "warrior_standard_attack":
                case "warrior_short_attack": return Localization.Text("+скорость атак", "+attack rate");
                case "warrior_short_movement": return Localization.Text("+10% бег", "+10% speed");
                case "warrior_short_dash": return Localization.Text("Рывок", "Dash");
                case "warrior_heavy_damage": return Localization.Text("+20% урон", "+20% damage");
                case "warrior_heavy_overhead": return Localization.Text("Рубящий\nзамах", "Overhead\nswing");
                default: return Localization.NodeTitle(node);
            }
        }

        /// <summary>
        /// Four strips just outside the rectangle. The top and bottom strips are extended by the
        /// thickness on both sides to fill the corners.
        /// </summary>
        private static void DrawRectangleOutline(Rect rect, float thickness, Color color)
        {
            Color old = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(new Rect(rect.x - thickness, rect.y - thickness, rect.width + thickness * 2f, thickness), _whiteTexture);
            GUI.DrawTexture(new Rect(rect.x - thickness, rect.yMax, rect.width + thickness * 2f, thickness), _whiteTexture);
            GUI.DrawTexture(new Rect(rect.x - thickness, rect.y, thickness, rect.height), _whiteTexture);
            GUI.DrawTexture(new Rect(rect.xMax, rect.y, thickness, rect.height), _whiteTexture);
            GUI.color = old;
        }

        private static void DrawWarriorPrerequisiteConnection(Vector2 center, float scaleX, float scaleY, PlayerProgress progress, UpgradeNode node, string prerequisiteId)
        {
            if (prerequisiteId == null) return;
            UpgradeNode parent = UpgradeCatalog.Find(UpgradeTree.Class, PlayerClass.Warrior, prerequisiteId);
            if (parent == null) return;
            Vector2 start = center + new Vector2(parent.GraphX * scaleX, parent.GraphY * scaleY);
            Vector2 end = center + new Vector2(node.GraphX * scaleX, node.GraphY * scaleY);
            // Lines into a branch locked by a different subclass choice turn gray. The other lines
            // stay orange.
            Color color = IsBlockedWarriorBranch(progress, node) ? Color.gray : new Color(1f, 0.57f, 0.2f);
            DrawConnection(start, end, color);
        }

        private static void DrawWarriorNodeDetails(int playerId, PlayerProgress progress)
        {
            UpgradeNode node = UpgradeCatalog.Find(UpgradeTree.Class, PlayerClass.Warrior, _selectedWarriorNodeId);
            if (node == null) return;
            Rect box = new Rect(18f, _window.height - 100f, _window.width - 36f, 90f);
            GUI.Box(box, GUIContent.none);
            int level = progress.GetLevel(UpgradeTree.Class, node.Id);
            GUI.Label(new Rect(box.x + 10f, box.y + 4f, box.width - 190f, 20f), string.Format("{0} — {1}/{2}", Localization.NodeTitle(node), level, node.MaxLevel));
            GUI.Label(new Rect(box.x + 10f, box.y + 25f, box.width - 190f, 32f), Localization.NodeDescription(node));
            GUI.Label(new Rect(box.x + 10f, box.y + 60f, box.width - 190f, 20f), CurrentBonusText(node, level));
            // The blocked check comes first because IsUnlocked also returns false for blocked
            // nodes. Checking it first shows the specific "branch locked" message instead of a
            // prerequisite list.
            if (IsBlockedWarriorBranch(progress, node))
            {
                GUI.Label(new Rect(box.xMax - 178f, box.y + 6f, 164f, 76f), Localization.Text("Ветка заблокирована: уже выбран другой подкласс.", "Branch locked: another subclass was selected."), _smallLabelStyle);
                return;
            }
            if (!IsUnlocked(progress, node))
            {
                GUI.Label(new Rect(box.xMax - 178f, box.y + 6f, 164f, 76f), Localization.Text("Откроется после: ", "Unlocks after: ") + PrerequisiteSummary(node, PlayerClass.Warrior), _smallLabelStyle);
                return;
            }
            // The button is disabled unless the runtime reports the purchase as allowed.
            // GUI.enabled is combined with the previous value and then restored, so an outer
            // disabled state is respected and not leaked.
            bool canBuy = SkillTreeRuntime.CanPurchase(playerId, UpgradeTree.Class, node);
            bool previousEnabled = GUI.enabled;
            GUI.enabled = previousEnabled && canBuy;
            // Maxed nodes show "Purchased" on the disabled button instead of a price.
            string label = level >= node.MaxLevel ? Localization.Text("Получено", "Purchased") : Localization.Text("Купить · " + node.Cost + " очк.", "Buy · " + node.Cost + " pts");
            if (GUI.Button(new Rect(box.xMax - 174f, box.y + 24f, 160f, 44f), label))
                RequestPurchase(playerId, node);
            GUI.enabled = previousEnabled;
        }

        private static bool IsBlockedWarriorBranch(PlayerProgress progress, UpgradeNode node)
        {
            // Only nodes tagged with a warrior branch can be blocked, and only after a subclass
            // has been chosen. Then any branch other than the chosen SwordStyle is closed.
            return node.WarriorBranch.HasValue && progress.WarriorSubclassChosen && node.WarriorBranch.Value != progress.SwordStyle;
        }

        private static void DrawClassLoadout(int playerId, PlayerProgress progress)
        {
            // Only mages get a loadout section: a grid of element buttons with the current element
            // highlighted, followed by that element's description.
            if (progress.SelectedClass == PlayerClass.Mage)
            {
                GUILayout.Label(Localization.Text("Свойство магических пуль — выбери активную стихию.", "Magic bullet effect — choose an active element."));
                // Buttons are laid out three per row. The last row holds whatever remains, so
                // seven elements give rows of 3, 3 and 1.
                for (int i = 0; i < MageElements.All.Length; i += 3)
                {
                    GUILayout.BeginHorizontal();
                    for (int j = i; j < Mathf.Min(i + 3, MageElements.All.Length); j++)
                    {
                        MageElementInfo element = MageElements.All[j];
                        Color previous = GUI.color;
                        if (progress.SelectedElement == element.Id)
                            GUI.color = new Color(0.78f, 0.9f, 1f);
                        if (GUILayout.Button(Localization.ElementTitle(element), GUILayout.Height(32f)))
                        {
                            // With a bridge the element change is sent as a request. Without one
                            // it is applied locally through the runtime.
                            NetworkBridge bridge = CardChoice.instance ? NetworkBridge.Ensure(CardChoice.instance) : null;
                            if (bridge) bridge.RequestMageElement(playerId, element.Id);
                            else SkillTreeRuntime.ReceiveMageElement(playerId, element.Id);
                        }
                        GUI.color = previous;
                    }
                    GUILayout.EndHorizontal();
                }
                GUILayout.Label(Localization.ElementDescription(MageElements.Find(progress.SelectedElement)));
            }
            GUILayout.Space(8f);
            GUILayout.Label(Localization.Text("Улучшения класса", "Class upgrades"));
        }

        private static void DrawClassNode(int playerId, PlayerProgress progress, UpgradeNode node)
        {
            // Each list row combines the title, description, current bonus and a status line with
            // a buy button. The button is disabled when the runtime says the purchase is not
            // possible.
            int level = progress.GetLevel(node.Tree, node.Id);
            bool unlocked = IsUnlocked(progress, node);
            bool affordable = SkillTreeRuntime.CanPurchase(playerId, node.Tree, node);
            GUILayout.BeginHorizontal(GUI.skin.box);
            GUILayout.BeginVertical();
            GUILayout.Label(string.Format("{0}  —  {1}/{2}", Localization.NodeTitle(node), level, node.MaxLevel));
            GUILayout.Label(Localization.NodeDescription(node));
            GUILayout.Label(CurrentBonusText(node, level));
            // The status line shows, in priority order, the requirements if locked, the cost if
            // not maxed, or "purchased".
            if (!unlocked)
                GUILayout.Label(Localization.Text("Откроется после: ", "Unlocks after: ") + PrerequisiteSummary(node, progress.SelectedClass));
            else if (level < node.MaxLevel)
                GUILayout.Label(Localization.Text("Стоимость: " + node.Cost, "Cost: " + node.Cost));
            else
                GUILayout.Label(Localization.Text("Улучшение уже получено", "Upgrade purchased"));
            GUILayout.EndVertical();
            bool previousEnabled = GUI.enabled;
            GUI.enabled = previousEnabled && affordable;
            if (GUILayout.Button(level >= node.MaxLevel ? Localization.Text("Получено", "Purchased") : Localization.Text("Купить\n" + node.Cost + " очк.", "Buy\n" + node.Cost + " pts"), GUILayout.Width(112f), GUILayout.ExpandHeight(true)))
                RequestPurchase(playerId, node);
            GUI.enabled = previousEnabled;
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Builds the "Current:" line from the owned level. Most effects are computed as cumulative
        /// percentages, while unique effects return fixed text. Level 0 or less always returns the
        /// "no bonus yet" text before the effect is looked at.
        /// </summary>
        private static string CurrentBonusText(UpgradeNode node, int level)
        {
            if (level <= 0) return Localization.Text("Сейчас: бонус не получен", "Current: no bonus yet");
            switch (node.Effect)
            {
                // Multiplicative stacking: three levels of 8% give 1.08³ − 1 ≈ 0.26, shown as
                // "+26%".
                case UpgradeEffect.Damage: return Localization.Text("Сейчас: урон ", "Current: damage ") + SignedPercent(CompoundBonus(1.08f, level));
                case UpgradeEffect.Vitality: return Localization.Text("Сейчас: максимум здоровья ", "Current: max health ") + SignedPercent(CompoundBonus(1.1f, level));
                case UpgradeEffect.HealthReserve: return Localization.Text("Сейчас: максимум здоровья ", "Current: max health ") + SignedPercent(CompoundBonus(1.2f, level));
                case UpgradeEffect.Mobility:
                case UpgradeEffect.MobilitySpeed: return Localization.Text("Сейчас: скорость передвижения ", "Current: movement speed ") + SignedPercent(CompoundBonus(1.05f, level));
                case UpgradeEffect.Guard: return Localization.Text("Сейчас: перезарядка блока быстрее ", "Current: block cooldown reduced by ") + SignedPercent(FasterBonus(0.92f, level));
                // Cooldown cut as a positive reduction. Two levels give 1 − 0.95² = 0.0975, shown
                // as "+9.8%".
                case UpgradeEffect.DefenseBlock: return Localization.Text("Сейчас: перезарядка щита короче ", "Current: shield cooldown reduced by ") + SignedPercent(1f - Mathf.Pow(0.95f, level));
                // Flat seconds per level, taken from the runtime's per-level constant.
                case UpgradeEffect.DefenseBlockDuration: return Localization.Text("Сейчас: действие щита длится дольше на ", "Current: shield action duration increased by ") + Number(level * SkillTreeRuntime.ShieldDurationPerLevel) + Localization.Text(" с", " s");
                case UpgradeEffect.DefenseBlockHealth: return Localization.Text("Сейчас: перезарядка щита короче ", "Current: shield cooldown reduced by ") + SignedPercent(1f - Mathf.Pow(0.975f, level)) + Localization.Text(", здоровье ", ", max health ") + SignedPercent(CompoundBonus(1.05f, level));
                case UpgradeEffect.DefenseEvasion: return Localization.Text("Сейчас: шанс уклонения ", "Current: dodge chance ") + Number(level * 2f) + "%";
                case UpgradeEffect.DefenseEvasionResistance: return Localization.Text("Сейчас: уклонение +", "Current: dodge chance +") + Number(level) + Localization.Text("%, получаемый урон −", "%, damage received −") + Number(level * 4f) + "%";
                case UpgradeEffect.HealthGrowth: return Localization.Text("Сейчас: максимум здоровья ", "Current: max health ") + SignedPercent(CompoundBonus(1.1f, level));
                case UpgradeEffect.HealthLifeSteal: return Localization.Text("Сейчас: кража жизни +", "Current: life steal +") + Number(level * 15f) + "%";
                case UpgradeEffect.HealthDamageLifeSteal: return Localization.Text("Сейчас: урон +", "Current: damage +") + Number(level * 2.5f) + Localization.Text("%, кража жизни +", "%, life steal +") + Number(level * 7.5f) + "%";
                case UpgradeEffect.HealthReserveLifeSteal: return Localization.Text("Сейчас: здоровье +", "Current: max health +") + Number(level * 5f) + Localization.Text("%, кража жизни +", "%, life steal +") + Number(level * 7.5f) + "%";
                case UpgradeEffect.HealthRecovery: return Localization.Text("Сейчас: регенерация +", "Current: regeneration +") + Number(level * 0.5f) + Localization.Text("% максимального здоровья/с", "% max health/s");
                case UpgradeEffect.HealthRegeneration: return Localization.Text("Сейчас: базовая регенерация +", "Current: base regeneration +") + Number(level * 0.18f);
                case UpgradeEffect.HealthRegenReserve: return Localization.Text("Сейчас: здоровье +", "Current: max health +") + Number(level * 5f) + Localization.Text("%, регенерация +", "%, regeneration +") + Number(level * 0.3f) + Localization.Text("%/с", "%/s");
                case UpgradeEffect.HealthParasite: return Localization.Text("Сейчас: здоровье +20%, урон +10%, кража жизни +50%, заражение на 4 с", "Current: max health +20%, damage +10%, life steal +50%, infects for 4 s");
                case UpgradeEffect.HealthStandingRegen: return Localization.Text("Сейчас: здоровье +30%, регенерация +5%/с, ×2 при остановке", "Current: max health +30%, regeneration +5%/s, doubled while still");
                case UpgradeEffect.HealthSecondWind: return Localization.Text("Сейчас: +1 постоянное возрождение за раунд", "Current: +1 permanent respawn each round");
                case UpgradeEffect.AttackPower: return Localization.Text("Сейчас: урон ", "Current: damage ") + SignedPercent(0.05f * level);
                case UpgradeEffect.AttackProjectileSpeed: return Localization.Text("Сейчас: скорость снарядов ", "Current: projectile speed ") + SignedPercent(CompoundBonus(1.1f, level));
                case UpgradeEffect.AttackProjectileSize: return Localization.Text("Сейчас: размер снарядов ", "Current: projectile size ") + SignedPercent(CompoundBonus(1.1f, level));
                // Shorter cooldowns are shown as a faster rate. Two levels of a 0.9 multiplier
                // give 1/0.81 − 1 ≈ 0.235, shown as "+23.5%".
                case UpgradeEffect.AttackSpeed: return Localization.Text("Сейчас: частота атак ", "Current: attack rate ") + SignedPercent(FasterBonus(0.9f, level));
                case UpgradeEffect.AttackBounce: return Localization.Text("Сейчас: +", "Current: +") + level + Localization.Text(" рикошет(а)", " bounce(s)");
                case UpgradeEffect.AttackDamageSize: return Localization.Text("Сейчас: урон +", "Current: damage +") + Number(level * 5f) + Localization.Text("%, размер атаки ", "%, attack size ") + SignedPercent(CompoundBonus(1.05f, level));
                case UpgradeEffect.AttackCooldownSize: return Localization.Text("Сейчас: частота атак ", "Current: attack rate ") + SignedPercent(FasterBonus(0.95f, level)) + Localization.Text(", размер атаки ", ", attack size ") + SignedPercent(CompoundBonus(1.05f, level));
                case UpgradeEffect.AttackRapidFire: return Localization.Text("Сейчас: частота атак ×10, магазин +12, урон −50%", "Current: attack rate ×10, magazine +12, damage −50%");
                case UpgradeEffect.AttackHoming: return Localization.Text("Сейчас: самонаведение, урон +15%", "Current: homing, damage +15%");
                case UpgradeEffect.AttackBounceMastery: return Localization.Text("Сейчас: +5 рикошетов, урон +10%, +80% базового урона за рикошет", "Current: +5 bounces, damage +10%, +80% base damage per bounce");
                case UpgradeEffect.DefenseArmor: return Localization.Text("Сейчас: получаемый урон −", "Current: damage received −") + Number(level * 4f) + "%";
                case UpgradeEffect.DefenseResistance: return Localization.Text("Сейчас: получаемый урон −", "Current: damage received −") + Number(level * 8f) + "%";
                case UpgradeEffect.DefenseBulwark: return Localization.Text("Сейчас: блок лечит на 2,5% макс. здоровья; действие +0,5 с; перезарядка −10%", "Current: block heals 2.5% max health; duration +0.5 s; cooldown −10%");
                case UpgradeEffect.DefenseDamageOverTime: return Localization.Text("Сейчас: полученный урон распределяется на 4 секунды", "Current: damage received is spread over 4 seconds");
                case UpgradeEffect.DefenseAegis: return Localization.Text("Сейчас: второй отдельный заряд щита с собственным восстановлением", "Current: a separate second shield charge with its own recharge");
                case UpgradeEffect.MobilityJump: return Localization.Text("Сейчас: высота прыжка ", "Current: jump height ") + SignedPercent(CompoundBonus(1.08f, level));
                case UpgradeEffect.MobilityAgility:
                // Both effects share one text. The warrior stride compounds at 10% per level and
                // agility at 8%.
                case UpgradeEffect.WarriorStride: return Localization.Text("Сейчас: скорость передвижения ", "Current: movement speed ") + SignedPercent(CompoundBonus(node.Effect == UpgradeEffect.WarriorStride ? 1.1f : 1.08f, level));
                case UpgradeEffect.MobilityDoubleJump: return Localization.Text("Сейчас: +1 прыжок в воздухе", "Current: +1 extra mid-air jump");
                case UpgradeEffect.MobilityDash: return Localization.Text("Сейчас: скорость +25%, высота прыжка +25%, +1 прыжок", "Current: movement speed +25%, jump height +25%, +1 jump");
                case UpgradeEffect.WarriorEdge: return Localization.Text("Сейчас: урон меча ", "Current: sword damage ") + SignedPercent(CompoundBonus(1.05f, level));
                case UpgradeEffect.WarriorDamage: return Localization.Text("Сейчас: урон меча ", "Current: sword damage ") + SignedPercent(CompoundBonus(1.1f, level));
                case UpgradeEffect.WarriorDamageLarge: return Localization.Text("Сейчас: урон меча ", "Current: sword damage ") + SignedPercent(CompoundBonus(1.2f, level));
                case UpgradeEffect.WarriorTempo: return Localization.Text("Сейчас: частота атак ", "Current: attack rate ") + SignedPercent(FasterBonus(0.9f, level));
                case UpgradeEffect.WarriorTempoSmall: return Localization.Text("Сейчас: частота атак ", "Current: attack rate ") + SignedPercent(FasterBonus(0.95f, level));
                case UpgradeEffect.WarriorMovement: return Localization.Text("Сейчас: скорость передвижения ", "Current: movement speed ") + SignedPercent(CompoundBonus(1.05f, level));
                // The heavy-branch size node compounds at 10% per level; the other size nodes use
                // 5%.
                case UpgradeEffect.WarriorSwordSize: return Localization.Text("Сейчас: длина и радиус меча увеличены на ", "Current: sword length and hitbox radius increased by ") + SignedPercent(CompoundBonus(node.Id == "warrior_heavy_size" ? 1.1f : 1.05f, level));
                case UpgradeEffect.WarriorRotationSpeed: return Localization.Text("Сейчас: скорость следования меча за мышью ", "Current: sword mouse-follow speed ") + SignedPercent(CompoundBonus(1.1f, level));
                case UpgradeEffect.WarriorSubclass: return CurrentSubclassText(node, level);
                case UpgradeEffect.WarriorLunge: return Localization.Text("Сейчас: выпаду +65% дальности и +25% урона", "Current: thrust gains +65% reach and +25% damage");
                case UpgradeEffect.WarriorSlow: return Localization.Text("Сейчас: попадания замедляют цель", "Current: hits slow the target");
                case UpgradeEffect.WarriorDash: return Localization.Text("Сейчас: блок выполняет рывок", "Current: blocking triggers a dash");
                case UpgradeEffect.WarriorOverhead: return Localization.Text("Сейчас: рубящий замах усиливает удар", "Current: downward swing empowers the hit");
                case UpgradeEffect.ShooterRate: return Localization.Text("Сейчас: частота выстрелов ", "Current: fire rate ") + SignedPercent(FasterBonus(0.88f, level));
                case UpgradeEffect.ShooterMagazine: return Localization.Text("Сейчас: магазин +", "Current: magazine +") + (level * 2) + Localization.Text(" патрона", " rounds");
                case UpgradeEffect.ShooterBurst: return Localization.Text("Сейчас: +", "Current: +") + level + Localization.Text(" снаряд(а) за выстрел", " projectile(s) per shot");
                // A multiplier below 1 gives a negative value. Two levels give 0.85² − 1 ≈ −0.278,
                // shown as "-27.8%" with no plus sign.
                case UpgradeEffect.ShooterReload: return Localization.Text("Сейчас: время перезарядки ", "Current: reload time ") + SignedPercent(CompoundBonus(0.85f, level));
                case UpgradeEffect.MagePower: return Localization.Text("Сейчас: урон магии ", "Current: magic damage ") + SignedPercent(CompoundBonus(1.15f, level));
                case UpgradeEffect.MageDuration: return Localization.Text("Сейчас: длительность эффектов ", "Current: effect duration ") + SignedPercent(CompoundBonus(1.2f, level));
                case UpgradeEffect.MageControl: return Localization.Text("Сейчас: радиус областных эффектов ", "Current: area effect radius ") + SignedPercent(CompoundBonus(1.2f, level));
                default: return Localization.Text("Сейчас: куплено уровней ", "Current: levels purchased ") + level;
            }
        }

        /// <summary>
        /// Total bonus after compounding perLevel over level levels, returned as a fraction, not a
        /// percent.
        /// </summary>
        private static float CompoundBonus(float perLevel, int level)
        {
            return Mathf.Pow(perLevel, level) - 1f;
        }

        /// <summary>
        /// Converts a compounded cooldown multiplier into the resulting rate increase, since the
        /// rate is 1 over the cooldown.
        /// </summary>
        private static float FasterBonus(float cooldownMultiplier, int level)
        {
            return 1f / Mathf.Pow(cooldownMultiplier, level) - 1f;
        }

        /// <summary>
        /// Turns a fraction into a percent string. A plus sign is added only for zero or positive
        /// values; negatives get their minus from the number format.
        /// </summary>
        private static string SignedPercent(float fraction)
        {
            float value = fraction * 100f;
            return (value >= 0f ? "+" : string.Empty) + Number(value) + "%";
        }

        private static string Number(float value)
        {
            // Shows at most one decimal and drops a trailing zero (2.0 gives "2", 23.46 gives
            // "23.5"). English always uses a dot. Otherwise the current culture decides the
            // separator.
            return value.ToString("0.#", Localization.IsEnglish ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Every prerequisite slot that is in use must be met at its required level, looked up in
        /// the node's own tree. A null id counts as met. A node in a blocked warrior branch is
        /// never unlocked, even with all prerequisites met.
        /// </summary>
        private static bool IsUnlocked(PlayerProgress progress, UpgradeNode node)
        {
            bool primaryUnlocked = node.PrerequisiteId == null || progress.GetLevel(node.Tree, node.PrerequisiteId) >= node.PrerequisiteLevel;
            bool secondaryUnlocked = node.SecondaryPrerequisiteId == null || progress.GetLevel(node.Tree, node.SecondaryPrerequisiteId) >= node.SecondaryPrerequisiteLevel;
            bool tertiaryUnlocked = node.ThirdPrerequisiteId == null || progress.GetLevel(node.Tree, node.ThirdPrerequisiteId) >= node.ThirdPrerequisiteLevel;
            return primaryUnlocked && secondaryUnlocked && tertiaryUnlocked && !IsBlockedWarriorBranch(progress, node);
        }

        /// <summary>
        /// Lists each prerequisite as "title level", joined with " + ". An id missing from the
        /// catalog is shown raw.
        /// </summary>
        private static string PrerequisiteSummary(UpgradeNode node, PlayerClass playerClass)
        {
            List<string> values = new List<string>();
            AddPrerequisiteSummary(values, node, playerClass, node.PrerequisiteId, node.PrerequisiteLevel);
            AddPrerequisiteSummary(values, node, playerClass, node.SecondaryPrerequisiteId, node.SecondaryPrerequisiteLevel);
            AddPrerequisiteSummary(values, node, playerClass, node.ThirdPrerequisiteId, node.ThirdPrerequisiteLevel);
            return string.Join(" + ", values.ToArray());
        }

        /// <summary>
        /// Describes the subclass node: when owned, it names this branch and states the other two
        /// are closed.
        /// </summary>
        private static string CurrentSubclassText(UpgradeNode node, int level)
        {
            if (level > 0)
                return Localization.Text("Сейчас: выбрана ветвь «", "Current: selected branch is ") + Localization.NodeTitle(node) + Localization.Text("; две другие закрыты", "; the other two are locked");
            return Localization.Text("Сейчас: подкласс не выбран", "Current: no subclass selected");
        }

        private static void AddPrerequisiteSummary(List<string> values, UpgradeNode node, PlayerClass playerClass, string prerequisiteId, int prerequisiteLevel)
        {
            if (prerequisiteId == null) return;
            UpgradeNode prerequisite = UpgradeCatalog.Find(node.Tree, playerClass, prerequisiteId);
            values.Add((prerequisite != null ? Localization.NodeTitle(prerequisite) : prerequisiteId) + " " + prerequisiteLevel);
        }

        /// <summary>
        /// The bridge is used only when CardChoice.instance exists. Otherwise the purchase is
        /// applied directly through the runtime.
        /// </summary>
        private static void RequestPurchase(int playerId, UpgradeNode node)
        {
            NetworkBridge bridge = CardChoice.instance ? NetworkBridge.Ensure(CardChoice.instance) : null;
            if (bridge) bridge.RequestPurchase(playerId, node.Tree, node.Id);
            else SkillTreeRuntime.ReceivePurchase(playerId, node.Tree, node.Id);
        }

        /// <summary>
        /// Same routing as purchases. Ends the player's pick while keeping any unspent points.
        /// </summary>
        private static void FinishPick(int playerId)
        {
            NetworkBridge bridge = CardChoice.instance ? NetworkBridge.Ensure(CardChoice.instance) : null;
            if (bridge) bridge.FinishPick(playerId);
            else SkillTreeRuntime.CompletePick(playerId);
        }

        private static Color CategoryColor(UpgradeCategory category)
        {
            // One color per general category, used for the spokes, nodes and prerequisite lines.
            // Other categories fall back to gray.
            switch (category)
            {
                case UpgradeCategory.Health: return new Color(0.16f, 0.78f, 0.28f);
                case UpgradeCategory.Attack: return new Color(0.88f, 0.19f, 0.2f);
                case UpgradeCategory.Defense: return new Color(0.2f, 0.55f, 0.92f);
                case UpgradeCategory.Mobility: return new Color(0.95f, 0.76f, 0.12f);
                default: return new Color(0.55f, 0.57f, 0.6f);
            }
        }

        private static Color CostColor(int cost)
        {
            // Orb colors for the cost tiers 1, 2, 5 and 10. Any other cost gets a white orb.
            switch (cost)
            {
                case 1: return new Color(0.48f, 0.5f, 0.53f);
                case 2: return new Color(0.98f, 0.76f, 0.08f);
                case 5: return new Color(0.08f, 0.78f, 0.26f);
                case 10: return new Color(0.72f, 0.08f, 0.9f);
                default: return Color.white;
            }
        }

        /// <summary>
        /// Called from Draw during a GUI pass, since building the styles reads GUI.skin. Textures
        /// are checked with Unity's object truthiness, so destroyed ones are rebuilt on the next
        /// pass.
        /// </summary>
        private static void EnsureTexturesAndStyles()
        {
            if (!_whiteTexture)
            {
                _whiteTexture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _whiteTexture.SetPixel(0, 0, Color.white);
                _whiteTexture.Apply();
            }
            if (!_circleTexture)
            {
                // 32x32 disc with a hard edge. A pixel is white when its squared distance from the
                // pixel center (15.5, 15.5) is within the threshold, and clear otherwise.
                const int size = 32;
                const float radiusSquared = 225.28f;
                _circleTexture = new Texture2D(size, size, TextureFormat.RGBA32, false);
                float center = (size - 1) * 0.5f;
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        float dX = x - center;
                        float dY = y - center;
                        _circleTexture.SetPixel(x, y, dX * dX + dY * dY <= radiusSquared ? Color.white : Color.clear);
                    }
                _circleTexture.Apply();
            }
            if (!_diamondTexture)
            {
                // 64x64 diamond with a one-pixel soft edge. Alpha is the radius (32) minus the
                // Manhattan distance from center (31.5, 31.5), clamped to 0–1. For example, pixel
                // (31, 1) is at distance 31 and gets alpha 1, while (31, 0) is at distance 32 and
                // gets alpha 0.
                const int size = 64;
                _diamondTexture = new Texture2D(size, size, TextureFormat.RGBA32, false);
                // Bilinear filtering keeps the edge smooth when the texture is drawn at other
                // sizes.
                _diamondTexture.filterMode = FilterMode.Bilinear;
                float center = (size - 1) * 0.5f;
                float radius = size * 0.5f;
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        float distance = Mathf.Abs(x - center) + Mathf.Abs(y - center);
                        float alpha = Mathf.Clamp01(radius - distance);
                        _diamondTexture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                    }
                _diamondTexture.Apply();
            }
            // Styles are copied from the current skin's label style and changed. They are built
            // only once, so later skin changes do not reach them.
            if (_centerLabelStyle == null)
            {
                _centerLabelStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, fontSize = 20 };
            }
            if (_smallLabelStyle == null)
            {
                _smallLabelStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 10 };
            }
            if (_priceLabelStyle == null)
            {
                _priceLabelStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, fontSize = 10 };
            }
        }
    }
}
