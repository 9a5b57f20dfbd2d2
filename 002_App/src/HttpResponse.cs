/*
 * Holds an HTTP status, content type and body in an immutable value type, built through three
 * factories: Json serializes any object to UTF-8 bytes, Bytes wraps raw data with status 200, and
 * Error routes a code and message through Json. Equality, hashing, ToString, Clone and Deconstruct
 * all read the same three fields.
 */
namespace App {
    internal sealed class HttpResponse : System.IEquatable<HttpResponse> {
        private readonly int status;
        private readonly string contentType;
        private readonly byte[] body;
        public HttpResponse(int status, string contentType, byte[] body) {
            this.status = status;
            this.contentType = contentType;
            this.body = body;
        }
        /// <summary>
        /// Returns this class's type, so Equals and GetHashCode treat only instances of this exact
        /// type as comparable.
        /// </summary>
        private System.Type EqualityContract {
            get {
                return typeof(HttpResponse);
            }
        }
        public int Status {
            get {
                return this.status;
            }
            // Init accessors may assign the readonly fields, but only during construction or in an
            // object initializer.
            init {
                this.status = value;
            }
        }
        public string ContentType {
            get {
                return this.contentType;
            }
            init {
                this.contentType = value;
            }
        }
        public byte[] Body {
            get {
                return this.body;
            }
            init {
                this.body = value;
            }
        }
        /// <summary>
        /// Web defaults give camelCase property names, so an object with a property UserId
        /// serializes as "userId".
        /// </summary>
        public static HttpResponse Json(object value, int status = 200) {
            return new HttpResponse(status, Strings.StringTable.GetString93(), System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions));
        }
        public static HttpResponse Bytes(byte[] data) {
            return new HttpResponse(200, Strings.StringTable.GetString94(), data);
        }
        /// <summary>
        /// The payload's two fields become the JSON properties code and message, and the given
        /// status replaces the default 200.
        /// </summary>
        public static HttpResponse Error(int status, string code, string message) {
            return Json(new ErrorPayload<string, string>(code, message), status);
        }
        public override string ToString() {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append(Strings.StringTable.GetString95());
            builder.Append(Strings.StringTable.GetString96());
            // PrintMembers always returns true, so a space always comes before the closing brace.
            if (this.PrintMembers(builder)) {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }
        private bool PrintMembers(System.Text.StringBuilder builder) {
            // Throws InsufficientExecutionStackException when the stack is nearly exhausted
            // instead of overflowing it.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append(Strings.StringTable.GetString97());
            builder.Append(this.Status.ToString());
            builder.Append(Strings.StringTable.GetString98());
            builder.Append((object)this.ContentType);
            builder.Append(Strings.StringTable.GetString99());
            // Appending the array as an object writes its type name, not its bytes.
            builder.Append((object)this.Body);
            return true;
        }
        public static bool operator !=(HttpResponse left, HttpResponse right) {
            return !(left == right);
        }
        public static bool operator ==(HttpResponse left, HttpResponse right) {
            // The reference check handles two nulls; a null left with a non-null right falls
            // through and returns false.
            return (object)left == right || (object)left != null && left.Equals(right);
        }
        public override int GetHashCode() {
            // Each step multiplies the running hash by the constant and adds the next field's
            // hash. The body adds a reference-based hash, so equal bytes in separate arrays
            // usually hash differently.
            return ((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(this.EqualityContract) * -1521134295 + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this.status)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.contentType)) * -1521134295 + System.Collections.Generic.EqualityComparer<byte[]>.Default.GetHashCode(this.body);
        }
        public override bool Equals(object obj) {
            return this.Equals(obj as HttpResponse);
        }
        public bool Equals(HttpResponse other) {
            // Strings compare ordinally, but the body compares by reference, so two responses with
            // identical bytes in different arrays are unequal.
            return (object)this == other || ((object)other != null && this.EqualityContract == other.EqualityContract && System.Collections.Generic.EqualityComparer<int>.Default.Equals(this.status, other.status) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.contentType, other.contentType) && System.Collections.Generic.EqualityComparer<byte[]>.Default.Equals(this.body, other.body));
        }
        public HttpResponse Clone() {
            return new HttpResponse(this);
        }
        /// <summary>
        /// Copies the fields shallowly, so the clone and the original share the same body array.
        /// </summary>
        private HttpResponse(HttpResponse original) {
            this.status = original.status;
            this.contentType = original.contentType;
            this.body = original.body;
        }
        public void Deconstruct(out int status, out string contentType, out byte[] body) {
            status = this.Status;
            contentType = this.ContentType;
            body = this.Body;
        }
        private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web);
    }

    /// <summary>The body of an error response.</summary>
    internal sealed record ErrorPayload<T1, T2>(T1 code, T2 message);
}
