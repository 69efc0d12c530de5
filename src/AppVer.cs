using System;

namespace SkillExam
{
    public static class AppVer
    {
        public const string Version = "1.2.4";
        /// <summary>
        /// This build tag is separate from Version and is not read by the code shown.
        /// </summary>
        public const string Build = "20261007-05";
    }
}
