/*
 * Lists a character slot's form ids, in the order of its package's forms.
 */
using System.Collections.Generic;
using System.Linq;
using RB2ModCore;

namespace RB2ModManager;

static class SlotExtensions
{
    public static IEnumerable<int> Forms(this CharacterSlot slot) =>
        slot.Package.Forms.Select(f => f.Id);
}
