/*
 * A fixed table of mage elements, each pairing a MageElement value with a title and a description,
 * plus a lookup by value.
 */
namespace Calvario.RoundsRpgMod
{
    internal sealed class MageElementInfo
    {
        internal MageElementInfo(MageElement id, string title, string description)
        {
            Id = id;
            Title = title;
            Description = description;
        }

        internal MageElement Id { get; }
        internal string Title { get; }
        internal string Description { get; }
    }

    internal static class MageElements
    {
        /// <summary>
        /// PlayerProgress.ChooseElement accepts only values from 0 to All.Length - 1, so the length
        /// of this array limits which elements can be selected.
        /// </summary>
        internal static readonly MageElementInfo[] All =
        {
            new MageElementInfo(MageElement.Fire, "Огонь", "Поджигает цель и наносит периодический урон."),
            new MageElementInfo(MageElement.Poison, "Яд", "Отравляет цель серией слабых ударов."),
            new MageElementInfo(MageElement.Ice, "Лёд", "Ненадолго обездвиживает цель."),
            new MageElementInfo(MageElement.Explosion, "Взрыв", "Наносит урон игрокам вокруг места попадания."),
            new MageElementInfo(MageElement.Stun, "Остановка", "Оглушает цель на короткое время."),
            new MageElementInfo(MageElement.AcidCloud, "Кислота", "Оставляет облако, которое ранит стоящих в нём игроков.")
        };

        internal static MageElementInfo Find(MageElement element)
        {
            foreach (MageElementInfo info in All)
                if (info.Id == element) return info;
            // A value with no entry falls back to the first entry, Fire, instead of returning
            // null. Callers therefore always get an info object.
            return All[0];
        }
    }
}
