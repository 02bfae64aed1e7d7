/*
 * Maps a setup exception to one Korean message for the user and logs only its type, HRESULT and
 * stack trace to Trace. A SetupException chooses its message by its Code. Other exceptions take
 * the first matching type pattern: a PathTooLongException, being an IOException, gets the file
 * message, and an ArgumentNullException gets the path message.
 */
using System.Diagnostics;
using System.IO;

namespace MinoLor.Setup;

/// <summary>Convert setup exceptions into user-oriented text. System messages in the catch cannot be handed to users verbatim.</summary>
internal static class SetupError
{
    internal static string Describe(Exception error)
    {
        // The HRESULT is formatted as eight uppercase hex digits, and the exception message itself
        // is not logged.
        Trace.WriteLine($"Setup: {error.GetType().Name}, HRESULT 0x{error.HResult:X8}, {error.StackTrace}");
        return error switch
        {
            SetupException s => s.Code switch
            {
                SetupExit.PayloadMissing => "설치 파일이 불완전합니다. 설치 파일을 다시 내려받아 실행하세요.",
                SetupExit.AppRunning or SetupExit.UpdateBusy => "MinoLor가 실행 중이거나 업데이트 중입니다. 종료한 뒤 다시 시도하세요.",
                SetupExit.UnsafeInstallDir => "이 폴더에는 설치하거나 제거할 수 없습니다. 설치 위치를 확인하세요. 새로 설치할 때는 기본 위치를 사용하세요.",
                SetupExit.ElevationRefused => "설치하려면 관리자 권한이 필요합니다. 다시 실행한 뒤 권한 요청을 허용하세요.",
                SetupExit.BadArguments => "실행 옵션이 올바르지 않습니다. 설치 파일을 직접 열어 다시 시도하세요.",
                _ => "작업을 완료하지 못했습니다. MinoLor를 닫고 다시 시도하세요."
            },
            UnauthorizedAccessException or System.Security.SecurityException => "폴더에 접근할 권한이 없습니다. 설치 위치와 권한을 확인하세요.",
            InvalidDataException => "설치 파일을 읽지 못했습니다. 설치 파일을 다시 내려받아 실행하세요.",
            IOException => "파일을 읽거나 쓰지 못했습니다. 다른 프로그램이 사용 중인지와 남은 저장 공간을 확인하세요.",
            ArgumentException or NotSupportedException => "폴더 경로가 올바르지 않습니다. 설치 위치를 확인하세요.",
            _ => "작업을 완료하지 못했습니다. 설치 파일을 다시 실행하세요."
        };
    }
}
