/*
 * Property bags shaped like JSON: the sign-in token and user replies, the pack's publish.txt, and
 * the CDN-and-version reply, each property named after its field.
 */
namespace LanmeTor;

public class TokenInfo {
    public int Code { get; set; }
    public string Msg { get; set; }
    public string AccessToken { get; set; }
}

public class UserInfo {
    public int code { get; set; }
    public bool fcm { get; set; }
    public int cardState { get; set; }
    public string userId { get; set; }
}

public class PublishJson {
    public string appVersion { get; set; }
}

public class MD5Json {
    public string cdn { get; set; }
    public string version { get; set; }
}
