// Stands in for the missing Resources.StringTable: the real text is hidden and is not decoded or guessed;
// each member returns its own name in lower case (see README, "Hidden strings").
using System.Runtime.CompilerServices;

namespace Resources
{
    /// <summary>Hidden strings of the Revit plug-in: placeholders only.</summary>
    internal static class StringTable
    {
        private static string Own([CallerMemberName] string name = "") => name.ToLowerInvariant();

        public static string GetString3() => Own();
        public static string GetString4() => Own();
        public static string GetString5() => Own();
        public static string GetString6() => Own();
        public static string GetString7() => Own();
        public static string GetString8() => Own();
        public static string GetString9() => Own();
        public static string GetString10() => Own();
        public static string GetString11() => Own();
        public static string GetString12() => Own();
        public static string GetString13() => Own();
        public static string GetString14() => Own();
        public static string GetString15() => Own();
        public static string GetString16() => Own();
        public static string GetString17() => Own();
        public static string GetString18() => Own();
        public static string GetString19() => Own();
        public static string GetString20() => Own();
        public static string GetString21() => Own();
        public static string GetString22() => Own();
        public static string GetString23() => Own();
        public static string GetString24() => Own();
        public static string GetString25() => Own();
        public static string GetString26() => Own();
        public static string GetString27() => Own();
        public static string GetString28() => Own();
        public static string GetString29() => Own();
        public static string GetString30() => Own();
        public static string GetString31() => Own();
        public static string GetString32() => Own();
        public static string GetString33() => Own();
        public static string GetString34() => Own();
        public static string GetString35() => Own();
        public static string GetString36() => Own();
        public static string GetString37() => Own();
        public static string GetString49() => Own();
        public static string GetString50() => Own();
        public static string GetString51() => Own();
        public static string GetString52() => Own();
        public static string GetString53() => Own();
        public static string GetString54() => Own();
        public static string GetString55() => Own();
        public static string GetString56() => Own();
        public static string GetString57() => Own();
        public static string GetString58() => Own();
        public static string GetString59() => Own();
        public static string GetString60() => Own();
        public static string GetString61() => Own();
        public static string GetString62() => Own();
        public static string GetString63() => Own();
        public static string GetString64() => Own();
        public static string GetString65() => Own();
        public static string GetString66() => Own();
        public static string GetString67() => Own();
        public static string GetString68() => Own();
        public static string GetString69() => Own();
        public static string GetString70() => Own();
        public static string GetString71() => Own();
        public static string GetString72() => Own();
        public static string GetString73() => Own();
        public static string GetString74() => Own();
        public static string GetString75() => Own();
        public static string GetString76() => Own();
        public static string GetString77() => Own();
        public static string GetString78() => Own();
        public static string GetString79() => Own();
        public static string GetString80() => Own();
        public static string GetString81() => Own();
        public static string GetString82() => Own();
        public static string GetString83() => Own();
        public static string GetString84() => Own();
        public static string GetString85() => Own();
        public static string GetString86() => Own();
        public static string GetString87() => Own();
        public static string GetString88() => Own();
        public static string GetString89() => Own();
        public static string GetString90() => Own();
        public static string GetString91() => Own();
        public static string GetString92() => Own();
        public static string GetString93() => Own();
        public static string GetString94() => Own();
        public static string GetString95() => Own();
        public static string GetString96() => Own();
        public static string GetString97() => Own();
        public static string GetString98() => Own();
        public static string GetString99() => Own();
        public static string GetString100() => Own();
        public static string GetString101() => Own();
        public static string GetString102() => Own();
        public static string GetString103() => Own();
        public static string GetString104() => Own();
    }
}
