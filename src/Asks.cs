using UnityEngine;

namespace GardeRio
{
    /// <summary>The member's side of the questions the others ask: the window on the screen
    /// and the answer that goes back.</summary>
    internal static class Asks
    {
        internal static bool Pending
        {
            get { return Client.ServerPresent && Extra.AskKind != 0 && Extra.AskSecondsLeft > 0f; }
        }

        internal static string Question()
        {
            // Kinds 1, 2, 4 and 5 have their own text. Any other nonzero kind reads as a join
            // request.
            return Strings.T(
                Extra.AskKind == 1 ? "ask_teleport" :
                Extra.AskKind == 2 ? "ask_summon" :
                Extra.AskKind == 4 ? "ask_guild" :
                Extra.AskKind == 5 ? "ask_duel" : "ask_join",
                Words.Title(Extra.AskFrom));
        }

        internal static void Answer(bool yes, int id)
        {
            // Id 0 and an id already answered send nothing, so each question is answered at most
            // once.
            if (id == 0 || id == Extra.AnsweredId) return;

            // Accepting a summon means travelling, so the same checks as any teleport apply.
            if (yes && Extra.AskKind == 2 && Extra.AskId == id && !Teleports.CanTravel()) yes = false;

            ZPackage pkg = new ZPackage();
            pkg.Write((byte)Net.C.AskAnswer);
            pkg.Write(yes);
            pkg.Write(id);
            Net.ToServer(pkg);

            Extra.AnsweredId = id;
            // Hides the question at once, without waiting for the host's next word.
            if (Extra.AskId == id) Extra.AskKind = 0;
        }
    }
}
