/*
 * A three-valued verdict, keeping Inconclusive apart from the two definite answers.
 */
namespace SebWindowsClient.ProcessUtils
{
	enum SignatureVerdict
	{
		Microsoft,
		NotMicrosoft,
		Inconclusive
	}
}
