using UnityEngine;

/// <summary>
/// Codes are not contiguous: 8 and 12 are unassigned and store channels start at 100, so never
/// infer a code from its position.
/// </summary>
public class PayTypeDef : MonoBehaviour
{
	/// <summary>
	/// Free (-1) is the only negative code and sits below NOFEE (0).
	/// </summary>
	public const int PAY_TYPE_Free = -1;			//免付费
	
	public const int PAY_TYPE_NOFEE = 0;			//免计费（游戏帮帮、快玩）

	public const int PAY_TYPE_QPAY = 1;				//Q点支付（腾讯QQ）

	public const int PAY_TYPE_MM = 2;				//MM计费(游戏基地)

	public const int PAY_TYPE_CMGAME = 3;			//CMGame计费

	public const int PAY_TYPE_UNI = 4;				//联通Exchange计费
	
	public const int PAY_TYPE_UNIWo = 5;			//联通沃商店计费 

	public const int PAY_TYPE_CTEStore = 6;			//电信天翼空间计费

	public const int PAY_TYPE_Egame = 7;			//电信爱游戏计费

	public const int PAY_TYPE_Telecom = 9;			//电信计费

	public const int PAY_TYPE_AliPay = 10;			//支付宝

	public const int PAY_TYPE_WXPay = 11;			//微信支付

	public const int PAY_TYPE_NetPay = 13;			//银联计费

	public const int PAY_TYPE_Amigo = 100;			//立方计费

	public const int PAY_TYPE_Duoku = 101;			//多酷

	public const int PAY_TYPE_Kugou = 102;			//酷狗

	public const int PAY_TYPE_360 = 103;			//360

	public const int PAY_TYPE_OPPO = 104;			//OPPO计费

	public const int PAY_TYPE_Anzhi = 105;			//安智

	public const int PAY_TYPE_Mi = 106;				//小米支付

	public const int PAY_TYPE_Vivo = 107;			//Vivo计费

	public const int PAY_TYPE_MiWeChat = 108;		//小米微信支付

	public const int PAY_TYPE_Meizu = 109;			//魅族计费

	public const int PAY_TYPE_UC = 110;  			//UC计费

	public const int PAY_TYPE_Midas = 111;			//Midas移动版(米大师)		

	public const int PAY_TYPE_GooglePlay = 112;		//Google Play计费

	public const int PAY_TYPE_Huawei = 113;			//华为计费

	public const int PAY_TYPE_YSDK = 114;			//Tencent YSDK(TMast~应用宝 mobile game store by tencent)

	public const int PAY_TYPE_COOLPAD = 115;		//酷派

	public const int PAY_TYPE_AliGame = 116;		//阿里游戏 ACCS
}
