/*
 * Role module controller kept as one lazily created instance, built on ModuleBase with the value
 * 11 and an init override that does nothing.
 */
using common;

namespace module.role
{
    public class RoleModuleController : ModuleBase
    {
        private static RoleModuleController instance;
        public RoleModuleController() : base(11)
        {

        }

        /// <summary>
        /// 获取单例
        /// </summary>
        /// <returns></returns>
        public static RoleModuleController getInstance()
        {
            // Built on the first call, then returned unchanged by every later call.
            if (instance == null)
            {
                instance = new RoleModuleController();
            }
            return instance;
        }

        // 初始化
        protected override void init()
        {
           
        }
    }
}
