/*
 * Integer command codes for the role module, kept as shared constants; most run from 1101 to 1109,
 * and client error logs use 1197.
 */
namespace module.role
{
    public class RoleModuleCammand
    {
        public const int PUSH_ROLE_ASSETS = 1101;


        // 投币
        public const int BUY_FISH = 1102;

        // 锤击
        public const int MACHINE_HIT = 1103;

        public const int PUSH_FISH = 1104;

        // 补充游戏时间
        public const int CHARGE = 1105;

        // 请求鱼的数据
        public const int GET_FISH_LIST = 1106;

        // 请求奖励的数据
        public const int GET_REWARD_LIST = 1107;

        // 请求兑换的数据
        public const int GET_EXCHANGE_LIST = 1108;

        public const int GET_ITEM_LIST = 1109;

        //客户端错误日志
        public const int CLIENT_ERROR_LOG = 1197;
    }
}
