using System;

namespace SkillExam
{
    public static class AppVer
    {
        public const string Version = "1.2.4";
        /// <summary>
        /// The build tag that the wizard shows beside the version.
        /// </summary>
        public const string Build = "20261007-05";
    }
}
