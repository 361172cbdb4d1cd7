/*
 * Names the screen states, each with a fixed numeric value.
 */
namespace Pelvazo.Enums;

public enum ScreenStatus
{
	AutoView = 55,
	Compare = 106,
	LeftPane = 108,
	Menu = 109,
	Normal = 110,
	RightPane = 114,
	Statistics = 115,
	Viewer = 118,
	Execute = 120
}
