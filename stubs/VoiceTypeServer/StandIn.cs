// STAND-IN for the VoiceType web backend, which can't be had (see Program.cs): the endpoints the
// second program's VoiceTypeApi calls, with all state in memory.
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Threading.Channels;
using Microsoft.Extensions.FileProviders;

namespace VoiceTypeServer;

public static class StandIn
{
    // Amounts are rials.
    const long PerMinuteStandard = 10_000, PerMinutePremium = 25_000, TextBase = 2_000, TextPer1000Chars = 3_000;
    const int MaxAudioMinutes = 120, FreeClipMinutes = 10, MinBillableSeconds = 30, BillingStepSeconds = 15, GlossaryMaxChars = 1000;
    static readonly TimeSpan JobTime = TimeSpan.FromSeconds(1), UploadLife = TimeSpan.FromHours(1), OtpLife = TimeSpan.FromMinutes(5);

    static readonly Dictionary<string, string> Titles = new()
    {
        ["Clean"] = "مرتب و روان", ["Formal"] = "رسمی و اداری", ["Message"] = "پیام کوتاه", ["Summary"] = "خلاصه",
        ["Bullets"] = "تیتروار", ["Finglish"] = "فینگلیش", ["Translate"] = "ترجمه",
    };
    static readonly string[] RtlLanguages = ["", "ar", "ckb", "ps", "ur", "he"];
    static readonly string[] FeedbackKinds = ["Problem", "Suggestion", "Other"];

    /// <summary>Builds the stand-in for the given arguments (e.g. "--urls http://127.0.0.1:0");
    /// sign-in codes and feedback go to <paramref name="console"/> (default: Console.Out).</summary>
    public static WebApplication Build(string[] args, TextWriter? console = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 110L * 1024 * 1024);
        var app = builder.Build();
        var log = console ?? Console.Out;
        var s = new Store();
        var queue = Channel.CreateUnbounded<Job>();

        // latest.json and release files: served from a folder ("--downloads <dir>") if present, else 404.
        var downloads = Path.GetFullPath(app.Configuration["downloads"] ?? "downloads", app.Environment.ContentRootPath);
        if (Directory.Exists(downloads))
            app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(downloads), RequestPath = "/downloads", ServeUnknownFileTypes = true });

        app.MapPost("api/auth/otp/request", (PhoneBody body) =>
        {
            var phone = body.Phone ?? "";
            if (phone.Length != 11 || !phone.StartsWith("09") || !phone.All(char.IsAsciiDigit))
                return Error(400, "شماره موبایل درست نیست.");
            lock (s)
            {
                if (s.Otps.TryGetValue(phone, out var old) && DateTime.UtcNow - old.At < TimeSpan.FromSeconds(60))
                    return Error(429, "کد قبلی تازه فرستاده شد؛ یک دقیقه صبر کن.");
                var code = RandomNumberGenerator.GetInt32(10000, 100000).ToString(CultureInfo.InvariantCulture);
                s.Otps[phone] = (code, DateTime.UtcNow);
                lock (log) log.WriteLine($"OTP {phone}: {code}");
            }
            return Results.NoContent();
        });

        app.MapPost("api/auth/otp/verify", (VerifyBody body) =>
        {
            lock (s)
            {
                if (body.Phone is null || !s.Otps.TryGetValue(body.Phone, out var otp) || otp.Code != body.Code
                    || DateTime.UtcNow - otp.At > OtpLife)
                    return Error(400, "کد درست نیست یا منقضی شده است.");
                s.Otps.Remove(body.Phone);
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                s.Tokens[token] = s.UserOf(body.Phone);
                return Results.Json(new { token, expiresAt = DateTime.UtcNow.AddDays(30), phone = body.Phone });
            }
        });

        app.MapGet("api/app/announcements", () => Results.Json(new
        {
            rotateSeconds = 8,
            items = new[]
            {
                new { id = "welcome", kind = "Feature", text = "سرور آزمایشی ویس‌تایپ: همه چیز در حافظه است.", linkText = (string?)null, linkUrl = (string?)null },
                new { id = "wallet", kind = "Tutorial", text = "برای تبدیل، اول کیف پول را شارژ کن.", linkText = (string?)"کیف پول", linkUrl = (string?)"/wallet" },
            },
        }));

        // Everything below needs a live token.
        var api = app.MapGroup("api").AddEndpointFilter(async (c, next) =>
        {
            var header = c.HttpContext.Request.Headers.Authorization.ToString();
            User? user;
            lock (s) user = header.StartsWith("Bearer ") ? s.Tokens.GetValueOrDefault(header[7..]) : null;
            if (user is null) return Error(401, "ورودت منقضی شده است.");
            c.HttpContext.Items[typeof(User)] = user;
            return await next(c);
        });
        static User Me(HttpContext c) => (User)c.Items[typeof(User)]!;

        api.MapPost("auth/logout", (HttpContext c) =>
        {
            lock (s) s.Tokens.Remove(c.Request.Headers.Authorization.ToString()[7..]);
            return Results.NoContent();
        });

        api.MapGet("me", (HttpContext c) =>
        {
            lock (s) return Results.Json(new
            {
                phone = Me(c).Phone, wallet = s.Wallet(Me(c)),
                pricing = new { perMinuteStandard = PerMinuteStandard, perMinutePremium = PerMinutePremium, textBase = TextBase, textPer1000Chars = TextPer1000Chars, maxAudioMinutes = MaxAudioMinutes },
            });
        });

        api.MapPost("dictation", async (HttpContext c) =>
        {
            var user = Me(c);
            var form = c.Request.HasFormContentType ? await c.Request.ReadFormAsync() : null;
            var audio = await ReadAll(form?.Files["audio"]);
            if (audio is null || WavSeconds(audio) is not { } seconds)
                return Error(400, "صدای ارسالی WAV سالم نیست.");
            string tier = form!["tier"].ToString(), mode = form["mode"].ToString(), language = form["language"].ToString();
            if (tier is not ("Standard" or "Premium")) return Error(400, "سطح دقت درست نیست.");
            if (mode.Length == 0 && language.Length > 0) mode = "Translate";
            if (mode.Length > 0 && !Titles.ContainsKey(mode)) return Error(400, "حالت متن درست نیست.");
            if (mode == "Translate" && language.Length == 0) language = "en";
            var text = $"گفتار {seconds.ToString("0.0", CultureInfo.InvariantCulture)} ثانیه‌ای با دقت {tier}"
                + (form["commands"] == "true" ? "، با فرمان‌های گفتاری" : "");
            lock (s)
            {
                var price = AudioPrice(seconds, tier);
                var textPrice = mode.Length > 0 ? TextPrice(text) : 0;
                if (s.Available(user) < price + textPrice) return Error(402, "اعتبارت برای این گفتار کافی نیست.");
                var item = s.Add(user, text, seconds, tier, "Dictation", price, audio, "audio/wav");
                Output? output = mode.Length > 0 ? item.Convert(mode, language, textPrice) : null;
                user.Balance -= price + textPrice;
                return Results.Json(new
                {
                    text, transcription = new { id = item.Id, durationSeconds = seconds, chargedAmount = price },
                    output, outputError = (string?)null, wallet = s.Wallet(user),
                });
            }
        });

        api.MapPost("transcriptions/estimate", async (HttpContext c) =>
        {
            var user = Me(c);
            var file = c.Request.HasFormContentType ? (await c.Request.ReadFormAsync()).Files["audio"] : null;
            var bytes = await ReadAll(file);
            if (bytes is null || WavSeconds(bytes) is not { } seconds)
                return Error(422, "این سرور آزمایشی فقط مدت فایل WAV را می‌سنجد.");
            lock (s)
            {
                var upload = new Upload(Guid.NewGuid(), user, file!.FileName, seconds, bytes, DateTime.UtcNow + UploadLife);
                s.Uploads[upload.Id] = upload;
                return Results.Json(new
                {
                    uploadId = upload.Id, fileName = upload.FileName, durationSeconds = seconds, maxClipSeconds = MaxClip(user) * 60.0,
                    isFreeUser = !user.Paid, available = s.Available(user),
                    pricePerMinuteStandard = PerMinuteStandard, pricePerMinutePremium = PerMinutePremium,
                    minBillableSeconds = MinBillableSeconds, billingStepSeconds = BillingStepSeconds,
                    priceStandard = AudioPrice(seconds, "Standard"), pricePremium = AudioPrice(seconds, "Premium"),
                    expiresAt = upload.ExpiresAt,
                });
            }
        });

        api.MapPost("transcriptions/uploads/{uploadId:guid}", (HttpContext c, Guid uploadId, EnqueueBody body) =>
        {
            var user = Me(c);
            lock (s)
            {
                if (!s.Uploads.TryGetValue(uploadId, out var upload) || upload.Owner != user || upload.ExpiresAt < DateTime.UtcNow)
                    return Error(404, "فایل روی سرور نمانده است؛ دوباره بفرستش.");
                if (body.Tier is not ("Standard" or "Premium")) return Error(400, "سطح دقت درست نیست.");
                double start = body.Start ?? 0, end = body.End ?? upload.Duration;
                if (start < 0 || end > upload.Duration + 0.001 || end <= start) return Error(400, "بازهٔ انتخابی درست نیست.");
                if (end - start > MaxClip(user) * 60.0 + 0.5) return Error(400, "این بازه از حد مجاز بلندتر است.");
                var price = AudioPrice(end - start, body.Tier);
                if (s.Available(user) < price) return Error(402, "اعتبارت برای این بازه کافی نیست.");
                var job = new Job(Guid.NewGuid(), upload, body.Tier, start, end, price);
                s.Jobs.Add(job);
                queue.Writer.TryWrite(job);
                return Results.Json(new { job = s.JobJson(job), wallet = s.Wallet(user) });
            }
        });

        api.MapGet("transcriptions/{id:guid}/status", (HttpContext c, Guid id) =>
        {
            lock (s)
                return s.Jobs.Find(j => j.Id == id) is { } job && job.Upload.Owner == Me(c)
                    ? Results.Json(new { job = s.JobJson(job), wallet = s.Wallet(Me(c)) })
                    : Error(404, "این کار پیدا نشد.");
        });

        api.MapPost("feedback", (HttpContext c, FeedbackBody body) =>
        {
            var message = body.Message?.Trim() ?? "";
            if (!FeedbackKinds.Contains(body.Kind)) return Error(400, "نوع پیام درست نیست.");
            if (message.Length is < 5 or > 4000) return Error(400, "پیام باید بین ۵ تا ۴۰۰۰ نویسه باشد.");
            lock (s)
            {
                var id = ++s.FeedbackCount;
                lock (log) log.WriteLine($"Feedback {id} ({body.Kind}, {body.Platform} {body.AppVersion}, {body.DeviceInfo}) from {Me(c).Phone}, contact {body.Contact}: {message}");
                return Results.Json(new { id });
            }
        });

        api.MapGet("transcriptions", (HttpContext c, int? page, int? pageSize, string? q) =>
        {
            int p = Math.Max(1, page ?? 1), size = Math.Clamp(pageSize ?? 30, 1, 100);
            q = q?.Trim();
            lock (s)
            {
                var found = Me(c).Items.Where(i => string.IsNullOrEmpty(q) || i.Matches(q)).ToList();
                return Results.Json(new { items = found.Skip((p - 1) * size).Take(size).Select(i => i.Json()).ToList(), total = found.Count, page = p, pageSize = size });
            }
        });

        api.MapGet("me/glossary", (HttpContext c) =>
        {
            lock (s) return Results.Json(new { text = Me(c).Glossary, maxChars = GlossaryMaxChars });
        });

        api.MapPut("me/glossary", (HttpContext c, TextBody body) =>
        {
            var text = body.Text?.Trim() ?? "";
            if (text.Length > GlossaryMaxChars) return Error(400, $"واژه‌نامه حداکثر {GlossaryMaxChars} نویسه است.");
            lock (s) Me(c).Glossary = text;
            return Results.Json(new { text, maxChars = GlossaryMaxChars });
        });

        api.MapPut("transcriptions/{id:guid}/text", (HttpContext c, Guid id, TextBody body) =>
        {
            lock (s)
            {
                if (Me(c).Items.FirstOrDefault(i => i.Id == id) is not { } item) return Error(404, "این متن پیدا نشد.");
                var text = body.Text?.Trim();
                if (text is { Length: 0 }) return Error(400, "متن ویرایش‌شده خالی است.");
                // null reverts to the original; an edit equal to the original is no edit.
                item.EditedText = text == item.Text ? null : text;
                return Results.Json(item.Json());
            }
        });

        api.MapPost("transcriptions/{id:guid}/process", (HttpContext c, Guid id, ProcessBody body) =>
        {
            var user = Me(c);
            if (body.Mode is null || !Titles.ContainsKey(body.Mode)) return Error(400, "حالت متن درست نیست.");
            var language = body.Mode == "Translate" ? body.Language ?? "en" : "";
            lock (s)
            {
                if (user.Items.FirstOrDefault(i => i.Id == id) is not { } item) return Error(404, "این متن پیدا نشد.");
                // An output already made for this mode and language opens free.
                if (item.Outputs.FirstOrDefault(o => o.Mode == body.Mode && o.Language == language) is { } done)
                    return Results.Json(new { output = done, wallet = s.Wallet(user) });
                var price = TextPrice(item.EditedText ?? item.Text);
                if (s.Available(user) < price) return Error(402, "اعتبارت برای این تبدیل کافی نیست.");
                user.Balance -= price;
                return Results.Json(new { output = item.Convert(body.Mode, language, price), wallet = s.Wallet(user) });
            }
        });

        api.MapDelete("transcriptions/{id:guid}", (HttpContext c, Guid id) =>
        {
            lock (s) return Me(c).Items.RemoveAll(i => i.Id == id) > 0 ? Results.NoContent() : Error(404, "این متن پیدا نشد.");
        });

        api.MapDelete("transcriptions", (HttpContext c) =>
        {
            lock (s)
            {
                var deleted = Me(c).Items.Count;
                Me(c).Items.Clear();
                return Results.Json(new { deleted });
            }
        });

        api.MapGet("transcriptions/{id:guid}/audio", (HttpContext c, Guid id) =>
        {
            lock (s)
                return Me(c).Items.FirstOrDefault(i => i.Id == id) is { Audio: { } audio } item
                    ? Results.Bytes(audio, item.AudioType)
                    : Error(404, "صدای این متن پیدا نشد.");
        });

        // Stand-in only, outside the contract: tops up a wallet (tests, local runs). Nothing else adds money.
        app.MapPost("stub/topup", (TopUpBody body) =>
        {
            if (body.Phone is null || body.Amount <= 0) return Error(400, "شماره و مبلغ لازم است.");
            lock (s)
            {
                var user = s.UserOf(body.Phone);
                user.Balance += body.Amount;
                user.Paid = true;
                return Results.Json(s.Wallet(user));
            }
        });

        // The browser pages the program opens (wallet, windows download, app): nothing to pay or download here.
        app.MapGet("{page:regex(^(wallet|windows|app)$)}", (string page) =>
            Results.Text($"VoiceType stand-in server: no '{page}' page here. Wallets are topped up only through POST stub/topup."));

        // The transcription worker: one job at a time, in the order they were queued.
        app.Lifetime.ApplicationStarted.Register(() => _ = Task.Run(async () =>
        {
            var stop = app.Lifetime.ApplicationStopping;
            try
            {
                await foreach (var job in queue.Reader.ReadAllAsync(stop))
                {
                    lock (s) job.Status = "Processing";
                    await Task.Delay(JobTime, stop);
                    lock (s) s.Complete(job);
                }
            }
            catch (OperationCanceledException) { }
        }));

        return app;
    }

    static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    static long AudioPrice(double seconds, string tier)
    {
        var billable = seconds <= 0 ? MinBillableSeconds : Math.Max(MinBillableSeconds, (int)Math.Ceiling(seconds / BillingStepSeconds) * BillingStepSeconds);
        return (long)Math.Ceiling(billable * (tier == "Premium" ? PerMinutePremium : PerMinuteStandard) / 60.0);
    }

    static long TextPrice(string text) => TextBase + (long)Math.Ceiling(Math.Max(1, text.Length) / 1000.0) * TextPer1000Chars;

    static int MaxClip(User user) => user.Paid ? MaxAudioMinutes : FreeClipMinutes;

    static async Task<byte[]?> ReadAll(IFormFile? file)
    {
        if (file is null) return null;
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    /// <summary>Length of a RIFF/WAVE file from its header: data bytes over the fmt byte rate.</summary>
    static double? WavSeconds(byte[] b)
    {
        if (b.Length < 12 || !b.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !b.AsSpan(8, 4).SequenceEqual("WAVE"u8)) return null;
        var byteRate = 0;
        for (long p = 12; p + 8 <= b.Length; )
        {
            var id = b.AsSpan((int)p, 4);
            long size = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan((int)p + 4));
            if (id.SequenceEqual("fmt "u8) && p + 20 <= b.Length)
                byteRate = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan((int)p + 16));
            else if (id.SequenceEqual("data"u8))
                return byteRate > 0 ? Math.Min(size, b.Length - p - 8) / (double)byteRate : null;
            p += 8 + size + (size & 1);
        }
        return null;
    }

    record PhoneBody(string? Phone);
    record VerifyBody(string? Phone, string? Code);
    record EnqueueBody(string? Tier, double? Start, double? End);
    record FeedbackBody(string? Kind, string? Message, string? Contact, string? Platform, string? AppVersion, string? DeviceInfo);
    record TextBody(string? Text);
    record ProcessBody(string? Mode, string? Language);
    record TopUpBody(string? Phone, long Amount);

    record Output(string Mode, string Language, string Title, string Text, long ChargedAmount, bool Rtl);
    record Upload(Guid Id, User Owner, string FileName, double Duration, byte[] Bytes, DateTime ExpiresAt);

    sealed record Job(Guid Id, Upload Upload, string Tier, double Start, double End, long Hold)
    {
        public string Status { get; set; } = "Queued";
        public Item? Result { get; set; }
    }

    sealed class User(string phone)
    {
        public string Phone { get; } = phone;
        public long Balance { get; set; }
        public bool Paid { get; set; }
        public string Glossary { get; set; } = "";
        public List<Item> Items { get; } = []; // newest first
    }

    sealed class Item(string text, double seconds, string tier, string source, long charged, byte[]? audio, string audioType)
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Text { get; } = text;
        public string? EditedText { get; set; }
        public List<Output> Outputs { get; } = [];
        public byte[]? Audio { get; } = audio;
        public string AudioType { get; } = audioType;
        readonly DateTime createdAt = DateTime.UtcNow;

        public bool Matches(string q) =>
            new[] { Text, EditedText }.Concat(Outputs.Select(o => o.Text)).Any(t => t?.Contains(q, StringComparison.OrdinalIgnoreCase) == true);

        /// <summary>Text modes are stand-ins: the working text marked with the mode (and language).</summary>
        public Output Convert(string mode, string language, long charged)
        {
            var title = Titles[mode] + (language.Length > 0 ? $" ({language})" : "");
            var output = new Output(mode, language, title, $"[{title}] {EditedText ?? Text}", charged, mode != "Finglish" && RtlLanguages.Contains(language));
            Outputs.RemoveAll(o => o.Mode == mode && o.Language == language);
            Outputs.Add(output);
            return output;
        }

        public object Json() => new
        {
            id = Id, text = Text, durationSeconds = seconds, tier, source, chargedAmount = charged, createdAt,
            outputs = Outputs, hasAudio = Audio is not null, editedText = EditedText,
        };
    }

    sealed class Store
    {
        public Dictionary<string, (string Code, DateTime At)> Otps { get; } = [];
        public Dictionary<string, User> Tokens { get; } = [];
        public Dictionary<Guid, Upload> Uploads { get; } = [];
        public List<Job> Jobs { get; } = []; // in queue order
        public long FeedbackCount { get; set; }
        readonly Dictionary<string, User> users = [];

        public User UserOf(string phone) => users.TryGetValue(phone, out var u) ? u : users[phone] = new User(phone);

        /// <summary>The balance less what queued and running jobs hold.</summary>
        public long Available(User u) => u.Balance - Jobs.Where(j => j.Upload.Owner == u && j.Result is null).Sum(j => j.Hold);

        public object Wallet(User u)
        {
            var available = Available(u);
            return new
            {
                balance = u.Balance, available, minutesStandard = available / (double)PerMinuteStandard,
                minutesPremium = available / (double)PerMinutePremium, isFreeUser = !u.Paid, maxFileMinutes = MaxClip(u),
            };
        }

        public Item Add(User u, string text, double seconds, string tier, string source, long charged, byte[]? audio, string audioType)
        {
            var item = new Item(text, seconds, tier, source, charged, audio, audioType);
            u.Items.Insert(0, item);
            return item;
        }

        /// <summary>Transcription of an upload is a stand-in: the text names the file, range and tier.</summary>
        public void Complete(Job job)
        {
            var u = job.Upload.Owner;
            var length = job.End - job.Start;
            var text = string.Create(CultureInfo.InvariantCulture,
                $"متن «{job.Upload.FileName}» از ثانیهٔ {job.Start:0} تا {job.End:0.#} با دقت {job.Tier}");
            job.Result = Add(u, text, length, job.Tier, "Upload", job.Hold, job.Upload.Bytes,
                job.Upload.FileName.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ? "audio/wav" : "application/octet-stream");
            u.Balance -= job.Hold;
            job.Status = "Completed";
        }

        public object JobJson(Job job)
        {
            int? position = job.Status == "Queued" ? 1 + Jobs.Where(j => j.Status == "Queued").TakeWhile(j => j != job).Count() : null;
            return new
            {
                id = job.Id, status = job.Status, queuePosition = position, freeLane = false, durationSeconds = job.End - job.Start,
                error = (string?)null,
                result = job.Result is { } r ? new { id = r.Id, text = r.Text, durationSeconds = job.End - job.Start, chargedAmount = job.Hold } : null,
            };
        }
    }
}
