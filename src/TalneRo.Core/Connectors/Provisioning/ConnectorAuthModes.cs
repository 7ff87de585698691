/*
 * String constants naming three ways a connector can authenticate.
 */
namespace TalneRo.Core.Connectors.Provisioning;
public static class ConnectorAuthModes { public const string Pkce = "PKCE"; public const string ServerProxy = "SERVER_PROXY"; public const string LocalSecret = "LOCAL_SECRET"; }
