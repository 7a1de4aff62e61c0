/*
 * Sends one chat request over HTTP and turns the outcome into a ChatResponse rather than an
 * exception. SendRequest checks the settings, builds the endpoint from the base URL, and builds
 * the JSON body by hand with BuildJsonBody and EscapeJsonString. It posts the body through a fresh
 * HttpClient, waiting synchronously. The reply is scanned with plain string searches:
 * ExtractContent finds the reply text and ExtractErrorMessage finds error detail, both through
 * ReadJsonString. Every literal key, path, header and message text comes from Messages, so the
 * JSON shape is fixed there, not here.
 */
#region namespaces
using System;
using System.Net.Http;
using System.Text;
using App.Security;
using App.Store;
using Batching;
using Localization;
using AlraDex.Core.Ai;
#endregion // namespaces
namespace Providers
{
    /// <summary>
    /// Call a chat API with a standard library http.
    /// </summary>
    public class AiChatClient : IChatClient
    {
        /// <summary>
        /// May be null; SendRequest checks this before any other member reads it.
        /// </summary>
        readonly AiSettings _settings;

        public AiChatClient( AiSettings settings )
        {
            _settings = settings;
        }

        public string Name
        {
            get { return Messages.ProviderName(); }
        }

        public ChatResponse SendRequest( ChatRequest request )
        {
            ChatResponse r = new ChatResponse();
            // Missing settings or key returns at once with Ok false, before any network work.
            if( _settings == null || !_settings.HasKey )
            {
               r.Error = Messages.ErrorMissingApiKey();
                return r;
            }
            try
            {
                // TrimEnd removes every trailing slash, so a base of "host/api//" becomes
                // "host/api" before the path is appended and no double slash appears.
                string endpoint = (_settings.BaseUrl ?? Messages.DefaultBaseUrl()).TrimEnd('/')
                                 + Messages.ChatPath();
                string body = BuildJsonBody( request );

                using( HttpClient http = CreateClient() )
                {
                    // UTF8Encoding(false) writes no byte-order mark ahead of the JSON text.
                    using( StringContent content = new StringContent(
                        body, 
                        new UTF8Encoding( false ), 
                        Messages.ContentTypeJson() ) )
                    {
                        using( HttpRequestMessage msg = new HttpRequestMessage(
                          HttpMethod.Post, endpoint ) )
                        {
                            // TryAddWithoutValidation stores the prefix-plus-key value as given,
                            // without the header parser checking its format.
                            msg.Headers.TryAddWithoutValidation( 
                                Messages.ApiKeyHeader(), 
                                Messages.ApiKeyPrefix() + _settings.ApiKey
                                );

                            msg.Content = content;

                            // Blocks the calling thread until the reply arrives; a timeout from
                            // CreateClient surfaces here as an exception caught below.
                            HttpResponseMessage response 
                              = http .SendAsync( 
                                msg ) 
                                .GetAwaiter() 
                                .GetResult();

                            // The body is read before the status check so that a failed reply can
                            // still supply its error detail.
                            string text= response.Content 
                                .ReadAsStringAsync() 
                                .GetAwaiter() 
                                .GetResult();

                            if( !response.IsSuccessStatusCode )
                            {
                                r.Error = ErrorMessageForHttp( 
                                  ( int ) response.StatusCode, 
                                  text );

                                DiagnosticLog.Add( Messages.LogHttpPrefix() 
                                    + ( int ) response.StatusCode + Messages.LogSeparator()
                                    + ExtractErrorMessage( text ) );

                                return r;
                            }

                            r.Content = ExtractContent( text );
                            // A 2xx reply counts as success only if it yields non-empty text; a
                            // reply with no content string, or an empty one, becomes an error.
                            r.Ok = !string.IsNullOrEmpty( r.Content );
                            if( !r.Ok )
                            {
                                r.Error 
                                  = Messages.ErrorNoTextInResponse();
                            }
                            return r;
                        }
                    }
                }
            }
            catch( Exception ex )
            {
                DiagnosticLog.Add( Messages.LogErrorPrefix() 
                    + AppUtil.GetErrorDetails( ex ) );
                // HttpClient reports its own timeout as TaskCanceledException, so that case gets a
                // timeout message. Other failures get the network message, with the generic
                // connect text swapped for the provider-specific wording.
                r.Error = ex is System.Threading.Tasks.TaskCanceledException
                    ? Messages.ErrorRequestTimedOut()
                    : AppUtil.MessageForNetwork( ex )
                        .Replace( Messages.ErrorCouldNotConnectToApi(), 
                          Messages.ErrorCouldNotConnectToProviderApi() );
                return r;
            }
        }

        /// <summary>
        /// Each request gets its own client, and SendRequest's using block disposes it.
        /// </summary>
        HttpClient CreateClient()
        {
            HttpClient h = new HttpClient( 
                AppUtil.CreateHttpHandler( null ) );
            
            // The timeout never drops below 15 seconds: a setting of 5 gives 15, while 60 stays
            // 60.
            h.Timeout = TimeSpan.FromSeconds(
                Math.Max( 15, 
                _settings.TimeoutSeconds ) );
            
            return h;
        }

        /// <summary>
        /// Send Ping, (no image)
        /// </summary>
        /// <returns></returns>
        public ChatResponse Ask()
        {
            // Images stays as the default empty list, so the ping body carries only system and
            // user text.
            return this.SendRequest( new ChatRequest {
          
                System = Messages.PingSystem(),
                Prompt = Messages.PingUser() 

            } );
        }

        /// <summary>
        /// Build the JSON request body with model, system text, prompt and images.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        string BuildJsonBody( ChatRequest request )
        {
            StringBuilder sb = new StringBuilder();
            // A null or empty model name is written as an empty JSON string, because
            // EscapeJsonString returns empty for both.
            sb.Append( Messages.JsonModelStart() ).Append(EscapeJsonString( _settings.Model ) )
                .Append( Messages.JsonMessagesStart() );
            
            // A blank or whitespace-only system text leaves out the system message entirely, so
            // the user message comes first.
            if( !string.IsNullOrWhiteSpace( request.System ) )
            {
                sb.Append( Messages.JsonSystemStart() )
                    .Append(EscapeJsonString( request.System) )
                    .Append( Messages.JsonSystemEnd() );
            }

            sb.Append( Messages.JsonUserStart() );

            sb.Append( Messages.JsonTextStart() )
                .Append(EscapeJsonString( request.Prompt ) )
                .Append( Messages.JsonTextEnd() );

            foreach ( byte[] image in request.Images )
            {
                // Null or zero-length entries are skipped, so they add nothing to the body.
                if( image == null || image.Length == 0 )
                {
                    continue;
                }
                sb.Append( Messages.JsonImageStart() )
                    .Append(Convert.ToBase64String( image ) )
                    .Append( Messages.JsonImageEnd() );
            }

            // The two closes end the user message and then the whole body, matching the two
            // openings above.
            sb.Append( Messages.JsonClose() );
            sb.Append( Messages.JsonClose() );
            return sb.ToString();
        }

        /// <summary>
        /// Escapes quote, backslash and control characters so that the text fits inside a JSON
        /// string literal.
        /// </summary>
        static string EscapeJsonString( string s )
        {
            if( string.IsNullOrEmpty( s ) )
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder(s.Length + 16);
            foreach ( char c in s )
            {
                switch( c )
                {
                    case '"':
                        sb.Append( Messages.JsonEscapedQuote() );
                        break;
                    case '\\':
                        sb.Append( Messages.JsonEscapedBackslash() );
                        break;
                    case '\n':
                        sb.Append( Messages.JsonNewline() );
                        break;
                    case '\r':
                        sb.Append( Messages.JsonCarriageReturn() );
                        break;
                    case '\t':
                        sb.Append( Messages.JsonTab() );
                        break;
                    // Form feed and backspace have no short escape here; they fall through and,
                    // being below 32, get the numeric unicode escape.
                    case '\f':
                    case '\b':
                    default:
                        // Any other character below 32 is written as the unicode escape prefix
                        // plus its code in HexFormat4 form. Characters at 32 and above are copied
                        // unchanged.
                        if( c < 32 )
                        {
                            sb.Append( Messages.JsonUnicodeEscape() )
                                .Append((( int ) c).ToString( Messages.HexFormat4() ));

                        }
                        else
                        {
                            sb.Append( c );
                        }
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Parses the content text that follows the message
        /// field in the response packet.
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        internal static string ExtractContent( string json )
        {
            if( string.IsNullOrEmpty( json ) )
            {
                return string.Empty;
            }
            // Searching for the content key only after the message key skips any earlier content
            // key elsewhere in the reply. If the message key is missing, the search starts at 0.
            int i = json.IndexOf( 
                Messages.JsonMessageKey(), 
                StringComparison.Ordinal );

            int start = i >= 0 ? i : 0;
            int j = json.IndexOf( 
                Messages.JsonContentKey(), 
                start, 
                StringComparison.Ordinal );

            // If the content key is absent, or its value is not a string (see ReadJsonString), the
            // result is empty and SendRequest reports no text.
            if( j < 0 )
            {
                return string.Empty;
            }

            return ReadJsonString( json, j + Messages.JsonContentKey().Length);
        }

        /// <summary>
        /// Given the index just past a property name, read
        /// and unescape its JSON string value.
        /// </summary>
        /// <param name="json"></param>
        /// <param name="propertyNameIndex"></param>
        /// <returns></returns>
        internal static string ReadJsonString( string json, int propertyNameIndex )
        {
            // Returns empty whenever the text at the index is not whitespace, a colon, whitespace,
            // then a quote. Given ` : "Hi\"x"` it returns Hi"x.
            if( string.IsNullOrEmpty( json ) || propertyNameIndex < 0 )
            {
                return string.Empty;
            }
            int i = propertyNameIndex;
            while( i < json.Length && char.IsWhiteSpace( json[i] ) )
            {
                i++;
            }
            if( i >= json.Length || json[i] != ':' )
            {
                return string.Empty;
            }
            i++;
            while( i < json.Length && char.IsWhiteSpace( json[i] ) )
            {
                i++;
            }
            if( i >= json.Length || json[i] != '"' )
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder();
            i++;
            // Reads until the first unescaped quote; if none is found, everything to the end of
            // the input is returned.
            for( ; i < json.Length; i++ )
            {
                char c = json[i];
                // A backslash as the very last character fails this test and is copied as a plain
                // backslash.
                if( c == '\\' && i + 1 < json.Length )
                {
                    char c1 = json[++i];
                    switch( c1 )
                    {
                        case 'n':
                            sb.Append( '\n' );
                            break;
                        case 'r':
                            sb.Append( '\r' );
                            break;
                        case 't':
                            sb.Append( '\t' );
                            break;
                        case 'b':
                            sb.Append( '\b' );
                            break;
                        case 'f':
                            sb.Append( '\f' );
                            break;
                        case '"':
                            sb.Append( '"' );
                            break;
                        case '\\':
                            sb.Append( '\\' );
                            break;
                        case '/':
                            sb.Append( '/' );
                            break;
                        case 'u':
                            int code;
                            if( i + 4 < json.Length && int.TryParse( 
                              json.Substring( i + 1, 4 ), 
                              System.Globalization.NumberStyles .HexNumber,
                              System.Globalization.CultureInfo .InvariantCulture,
                              out code ) )
                            {
                                sb.Append( ( char ) code );
                                i += 4;
                            }
                                
                            break;
                        // Any other escaped character is kept without its backslash, so "\q"
                        // becomes q.
                        default:
                            sb.Append( c1 );
                            break;
                    }
                    continue;
                }
                if( c == '"' )
                {
                    break;
                }
                sb.Append( c );
            }
            return sb.ToString();
        }

        static string ErrorMessageForHttp( 
            int statusCode, 
            string body 
            )
        {
            // The detail is worked out first for all codes, but 401 returns a fixed message
            // without it.
            string detail = ExtractErrorMessage( body );
            switch( statusCode )
            {
                case 401:
                    return Messages.ErrorInvalidApiKey();
                case 403:
                    return Messages.ErrorAccessDenied() + detail;
                case 404:
                    return Messages.ErrorModelNotFound() + detail;
                case 429:
                    return Messages.ErrorRateLimit() + detail;
                default:
                    // Any other code, such as 500, gives the generic prefix, the number, the
                    // closing parenthesis, then any detail.
                    return Messages.ErrorApiHttpReturned() 
                        + statusCode.ToString() + Messages.ParenClose() 
                        + detail;
            }
        }

        /// <summary>
        /// Reads the value after the first message key in the body; the result is empty if the key
        /// is missing or its value is not a JSON string.
        /// </summary>
        internal static string ExtractErrorMessage( string json )
        {
            if( string.IsNullOrEmpty( json ) )
            {
                return string.Empty;
            }
            int i = json.IndexOf( 
                Messages.JsonMessageKey(), 
                StringComparison.Ordinal );

            if( i < 0 )
            {
                return string.Empty;
            }
            return ReadJsonString( json, 
                i + Messages.JsonMessageKey().Length );
        }
    }
}
