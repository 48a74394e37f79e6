/*
 * Two horizontal alignment choices: left or right.
 */
namespace TorroTec {

public enum KSAlignEnum
{
	Left,
	Right
}
}
