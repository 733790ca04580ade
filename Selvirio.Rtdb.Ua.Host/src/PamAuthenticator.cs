/*
 * Checks a user name and password against the operating system through PAM, behind an interface so
 * another verifier can stand in. Verify turns a failed check, a missing libpam or any exception
 * into false and logs a warning. VerifyPam opens a PAM transaction for the configured service and
 * supplies a conversation callback that answers the prompts. It then runs pam_authenticate and
 * always ends the transaction. The callback delegate is held in a field and by a GCHandle so
 * native code can call it while authentication runs.
 */
using System.Runtime.InteropServices;

namespace Selvirio.Rtdb.Ua.Host;

// OS 登录认证抽象：Web 服务器用 Linux 账号自行认证。可注入 mock 以便无 PAM 环境测试。
//
// PamAuthenticator 用 P/Invoke 直调 libpam（pam_start/pam_authenticate/pam_end），内置
// converse 回调把密码交给 PAM。
// 失败 / libpam 不可用 / 非 Linux → 返回 false。
public interface IOsAuthenticator
{
    bool Verify(string user, string password);
}

public sealed class PamAuthenticator : IOsAuthenticator, IDisposable
{
    private readonly string _service;
    private readonly Action<string>? _log;
    private GCHandle _convHandle;
    private PamConvDelegate? _convRef;

    public PamAuthenticator(string service, Action<string>? log = null)
    {
        // A blank service name falls back to the "login" PAM service.
        _service = string.IsNullOrWhiteSpace(service) ? "login" : service;
        _log = log;
    }

    public bool Verify(string user, string password)
    {
        // An empty user fails at once, and a null password is passed on as an empty string.
        if (string.IsNullOrEmpty(user)) return false;
        try { return VerifyPam(user, password ?? ""); }
        catch (DllNotFoundException) { _log?.Invoke("[WARN] Web：libpam 不可用（非 Linux 或库缺失），OS 认证不可用，请改用 SSO。"); return false; }
        catch (Exception ex) { _log?.Invoke("[WARN] Web：PAM 异常 " + ex.Message); return false; }
    }

    private const int PamSuccess = 0;
    private const int PamPromptEchoOff = 1;

    [DllImport("libpam.so.0", EntryPoint = "pam_start", CharSet = CharSet.Ansi)] private static extern int PamStart(string serviceName, string user, ref PamConv conv, out IntPtr pnh);
    [DllImport("libpam.so.0", EntryPoint = "pam_authenticate")] private static extern int PamAuthenticate(IntPtr pnh, int flags);
    [DllImport("libpam.so.0", EntryPoint = "pam_end")] private static extern int PamEnd(IntPtr pnh, int status);
    [DllImport("libc", EntryPoint = "strdup", CharSet = CharSet.Ansi)] private static extern IntPtr StrDup(string s);
    [DllImport("libc", EntryPoint = "calloc")] private static extern IntPtr Calloc(nuint count, nuint size);

    [StructLayout(LayoutKind.Sequential)] private struct PamConv { public IntPtr msg_func; public IntPtr appdata_ptr; }
    private delegate int PamConvDelegate(int numMsg, IntPtr msg, IntPtr respData, IntPtr appData);
    [StructLayout(LayoutKind.Sequential)] private struct PamMessage { public int msg_style; public IntPtr msg; }
    [StructLayout(LayoutKind.Sequential)] private struct PamResponse { public IntPtr resp; public int resp_retcode; }

    private bool VerifyPam(string user, string password)
    {
        _convRef = (numMsg, msg, respData, appData) =>
        {
            int rsz = Marshal.SizeOf<PamResponse>();
            // PAM expects the reply array and its strings to be allocated with the C allocator and
            // frees them itself. At least one element is allocated, so calloc never gets a zero
            // count.
            IntPtr resp = Calloc((nuint)Math.Max(numMsg, 1), (nuint)rsz);
            for (int i = 0; i < numMsg; i++)
            {
                // msg points to an array of message pointers, so entry i is read at offset i times
                // the pointer size.
                var m = Marshal.PtrToStructure<PamMessage>(Marshal.ReadIntPtr(msg, i * IntPtr.Size));
                // Echo-off prompts, the usual password prompt, get the password, and every other
                // message gets an empty string. Each reply is copied with strdup so that PAM can
                // free it.
                Marshal.StructureToPtr(new PamResponse { resp = StrDup(m.msg_style == PamPromptEchoOff ? password : ""), resp_retcode = 0 }, resp + (i * rsz), false);
            }
            Marshal.WriteIntPtr(respData, resp);
            return PamSuccess;
        };
        // The handle keeps the delegate from being collected while native code holds its function
        // pointer.
        _convHandle = GCHandle.Alloc(_convRef);
        var conv = new PamConv { msg_func = Marshal.GetFunctionPointerForDelegate(_convRef), appdata_ptr = IntPtr.Zero };
        int r = PamStart(_service, user, ref conv, out var pamh);
        if (r != PamSuccess)
        {
            // pam_start failed, so there is no PAM handle to end, and the callback handle is freed
            // here instead.
            _convHandle.Free();
            _log?.Invoke($"[WARN] Web：pam_start({_service})={r}，检查 PAM 服务配置。");
            return false;
        }
        try
        {
            int auth = PamAuthenticate(pamh, 0);
            if (auth != PamSuccess) _log?.Invoke($"[WARN] Web：pam_authenticate({_service}, {user})={auth}");
            return auth == PamSuccess;
        }
        finally
        {
            PamEnd(pamh, r);
            // The IsAllocated check keeps the handle from being freed twice.
            if (_convHandle.IsAllocated) _convHandle.Free();
        }
    }

    public void Dispose() { _convRef = null; }
}
