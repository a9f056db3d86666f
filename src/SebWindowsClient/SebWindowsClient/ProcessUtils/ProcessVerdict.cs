namespace SebWindowsClient.ProcessUtils
{
	enum SignatureVerdict
	{
		Microsoft,
		NotMicrosoft,
		Inconclusive
	}

	enum ProcessTrustClass
	{
		MicrosoftSystem,
		TrustedPublisherInstalled,
		SignedUserWritable,
		UntrustedUserWritable,
		UntrustedInstalled,
		Unidentifiable
	}
}
