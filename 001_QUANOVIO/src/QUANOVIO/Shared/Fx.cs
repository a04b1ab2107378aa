// Stands in for the program's hidden string constants, which the first commit does not hold.
// Nothing is decoded here: each constant is its own key (constants, since switch cases use them).
namespace QUANOVIO.Shared
{
    internal static class Fx
    {
        public const string S1 = "S1";
        public const string S2 = "S2";
        public const string S3 = "S3";
        public const string S6 = "S6";
        public const string S7 = "S7";
        public const string S8 = "S8";
        public const string S9 = "S9";
        public const string S20 = "S20";
        public const string S104 = "S104";
        public const string S105 = "S105";
        public const string S106 = "S106";
        public const string S107 = "S107";
        public const string S108 = "S108";
        public const string S109 = "S109";
        public const string S110 = "S110";
        public const string S111 = "S111";
        public const string S112 = "S112";
        public const string S113 = "S113";
        public const string S114 = "S114";
        public const string S115 = "S115";
        public const string S116 = "S116";
        public const string S117 = "S117";
        public const string S118 = "S118";
        public const string S119 = "S119";
        public const string S120 = "S120";
        public const string S121 = "S121";
        public const string S122 = "S122";
        public const string S123 = "S123";
        public const string S124 = "S124";
        public const string S125 = "S125";
        public const string S126 = "S126";
        public const string S127 = "S127";
        public const string S128 = "S128";
        public const string S129 = "S129";
        public const string S130 = "S130";
        public const string S131 = "S131";
        public const string S132 = "S132";
        public const string S133 = "S133";
        public const string S134 = "S134";
        public const string S135 = "S135";
        public const string S136 = "S136";
        public const string S137 = "S137";
        public const string S138 = "S138";
        public const string S139 = "S139";
        public const string S140 = "S140";
        public const string S141 = "S141";
        public const string S142 = "S142";
        public const string S143 = "S143";
        public const string S144 = "S144";
        public const string S145 = "S145";
        public const string S146 = "S146";
        public const string S147 = "S147";
        public const string S148 = "S148";
        public const string S149 = "S149";
        public const string S150 = "S150";
        public const string S151 = "S151";
        public const string S152 = "S152";
        public const string S154 = "S154";
        public const string S174 = "S174";
        public const string DFilePart = "DFilePart";
        public const string ShotFolder = "ShotFolder";
    }
}
