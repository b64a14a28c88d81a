/*
 * Keeps a memory-mapped status file with one fixed-width ASCII line per running task, so the last
 * state written to each slot stays on disk if the process dies. The constructor sizes the file to
 * slots × slotSize bytes, fills it with idle lines when its length differs, and then maps it.
 * Callers take a slot from a concurrent pool, mark it active, terminated, errored or idle, and
 * give it back. SlotScope bundles that sequence: it draws a task id, acquires a slot and writes an
 * active line, and on Dispose writes the terminated prefix and releases the slot. All view writes
 * and flushes go through one lock, which Dispose also takes before it tears the mapping down.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;

public sealed class CrashMarker : IDisposable
{
    /// <summary>
    /// Stays open for the life of the mapping, because the mapping is created with leaveOpen: true
    /// and does not close it.
    /// </summary>
    private readonly FileStream _mmfFileStream;
    private readonly MemoryMappedFile _mmf;
    private readonly MemoryMappedViewAccessor _view;

    private readonly int _slotSize;
    private readonly int _slots;
    private readonly SlotPool _pool;

    /// <summary>
    /// Shared by every CrashMarker instance. Interlocked.Increment makes the first id 1 and wraps
    /// to negative past int.MaxValue, which X8 then prints as eight hex digits.
    /// </summary>
    private static int _taskIdCounter;

    /// <summary>
    /// Each thread gets its own buffer, starting as null. MakeLine returns this array itself, so
    /// the caller must write it out before the same thread calls MakeLine again.
    /// </summary>
    [ThreadStatic] private static byte[]? _threadBuffer;

    // Gatekeeper para todo acesso ao _view (write + flush)
    private readonly object _viewSync = new object();

    /// <summary>
    /// The prefix "S XXXXXXXX yyMMdd HHmmss " is 25 bytes, and one byte goes to '\n'. With the
    /// default of 64, each line therefore has 38 bytes left for text, and the file is 500 × 64 =
    /// 32000 bytes.
    /// </summary>
    public CrashMarker(string path, int slots = 500, int slotSize = 64)
    {
        if (slots <= 0) throw new ArgumentOutOfRangeException(nameof(slots));
        if (slotSize < 32) throw new ArgumentOutOfRangeException(nameof(slotSize));

        _slots = slots;
        _slotSize = slotSize;
        _pool = new SlotPool(_slots);

        // The multiplication is done in long, so that slots × slotSize cannot overflow int.
        long size = (long)_slots * _slotSize;

        var dir = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(dir) == false)
            Directory.CreateDirectory(dir);

        // Preenche o arquivo com linhas 'I' se não existir ou tamanho mudou
        using (var fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
        {
            // The file is rewritten only when its size differs. A file of matching size keeps the
            // lines from the previous run until each slot is written again.
            if (fs.Length != size)
            {
                fs.SetLength(size);

                for (int i = 0; i < _slots; i++)
                {
                    // Each slot gets an 'I' line with task id 0 and the current time. MakeLine
                    // returns exactly _slotSize bytes, which WriteSlotRaw uses for its offset.
                    WriteSlotRaw(fs, i, MakeLine('I', 0, "", _slotSize));
                }

                // Flush(true) pushes the initial lines through to the disk before the file is
                // mapped.
                fs.Flush(true);
            }
        }

        // IMPORTANTE: mantém o mesmo arquivo aberto para o mmf (sem abrir 2 streams no mesmo arquivo)
        _mmfFileStream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
        _mmf = MemoryMappedFile.CreateFromFile(
            _mmfFileStream,
            mapName: null,
            capacity: size,
            access: MemoryMappedFileAccess.ReadWrite,
            inheritability: HandleInheritability.None,
            leaveOpen: true);

        // The view spans the whole file, so a slot's offset is slot × _slotSize from 0.
        _view = _mmf.CreateViewAccessor(0, size, MemoryMappedFileAccess.ReadWrite);
    }

    /// <summary>
    /// Throws InvalidOperationException when all slots are in use.
    /// </summary>
    public int AcquireSlot() => _pool.Acquire();
    public void ReleaseSlot(int slot) => _pool.Release(slot);

    public SlotScope BeginScope(string description)
        => new SlotScope(this, description);

    public void MarkActive(int slot, int taskId, string description)
        => WriteSlot(slot, 'A', taskId, description, flush: true);

    // Hot path (terminated): sem escrever description
    public void MarkTerminated(int slot, int taskId)
        => WriteSlotMetadataOnly(slot, 'T', taskId, flush: false);

    // Hot path (erro): escreve description alinhada à direita (menos KB)
    public void MarkError(int slot, int taskId, string? message)
    {
        if (string.IsNullOrEmpty(message))
        {
            // With no message only the prefix and the final '\n' are rewritten, so the middle
            // bytes still hold the description from the earlier active line.
            WriteSlotMetadataOnly(slot, 'E', taskId, flush: true);
            return;
        }
        WriteSlotWithRightAlignedDescription(slot, 'E', taskId, message, flush: true);
    }

    public void MarkIdle(int slot)
        => WriteSlot(slot, 'I', 0, "", flush: false);

    // -----------------------
    // Escritas (slot inteiro)
    // -----------------------
    private void WriteSlot(int slot, char status, int taskId, string? description, bool flush)
    {
        ValidateSlot(slot);

        // The bytes are the calling thread's own buffer, so building them needs no lock, and only
        // the copy into the view is serialized.
        var bytes = MakeLine(status, taskId, description, _slotSize);
        long offset = (long)slot * _slotSize;

        lock (_viewSync)
        {
            _view.WriteArray(offset, bytes, 0, _slotSize);
            if (flush) _view.Flush();
        }
    }

    // Atualiza apenas "T <id> <date> " e termina com '\n' no último byte
    private void WriteSlotMetadataOnly(int slot, char status, int taskId, bool flush)
    {
        ValidateSlot(slot);

        var prefix = MakePrefixBytes(status, taskId); // ex: "T 00000001 YYMMDD HHmmss "
        // The last byte is kept for '\n'. For example, with slotSize 64, maxData is 63 and the
        // 25-byte prefix fits whole, so dataLen is 25.
        int maxData = _slotSize - 1;
        int dataLen = Math.Min(prefix.Length, Math.Max(0, maxData));

        long baseOffset = (long)slot * _slotSize;

        lock (_viewSync)
        {
            // Only the prefix is overwritten here. The bytes between the prefix and the last byte
            // keep what the slot held before.
            if (dataLen > 0)
                _view.WriteArray(baseOffset, prefix, 0, dataLen);

            // byte final '\n'
            _view.Write(baseOffset + _slotSize - 1, (byte)'\n');

            if (flush) _view.Flush();
        }
    }

    // Atualiza "E <id> <date> " + description alinhada à direita
    private void WriteSlotWithRightAlignedDescription(int slot, char status, int taskId, string description, bool flush)
    {
        ValidateSlot(slot);

        var prefix = MakePrefixBytes(status, taskId); // "E id date "
        int maxData = _slotSize - 1;
        int dataLen = Math.Min(prefix.Length, Math.Max(0, maxData));

        long baseOffset = (long)slot * _slotSize;

        // For example, with slotSize 64 and a 25-byte prefix, padLen is 64 − 25 − 1 = 38.
        int padLen = _slotSize - dataLen - 1; // bytes do meio (descrição)
        byte[]? midData = null;

        if (padLen > 0)
        {
            midData = new byte[padLen];
            for (int i = 0; i < padLen; i++) midData[i] = (byte)' ';

            // Encoding.ASCII turns non-ASCII characters into '?'.
            var descBytes = Encoding.ASCII.GetBytes(description ?? "");
            int end = Math.Min(descBytes.Length, padLen);
            if (end > 0)
            {
                // The message keeps its tail and is right-aligned. A 50-byte message into 38 bytes
                // copies from source 12 to destination 0, and a 10-byte one copies from 0 to
                // destination 28, after 28 spaces.
                int srcOffset = descBytes.Length - end;
                int destOffset = padLen - end;
                Buffer.BlockCopy(descBytes, srcOffset, midData, destOffset, end);
            }
        }

        lock (_viewSync)
        {
            if (dataLen > 0)
                _view.WriteArray(baseOffset, prefix, 0, dataLen);

            if (midData != null)
                _view.WriteArray(baseOffset + dataLen, midData, 0, midData.Length);

            _view.Write(baseOffset + _slotSize - 1, (byte)'\n');

            if (flush) _view.Flush();
        }
    }
    private void ValidateSlot(int slot)
    {
        // The uint cast turns negative slots into large values, so one comparison rejects both
        // ends.
        if ((uint)slot >= (uint)_slots) throw new ArgumentOutOfRangeException(nameof(slot));
    }

    private static byte[] MakePrefixBytes(char status, int taskId)
    {
        // Uses local time. The taskId is always eight hex digits.
        var prefix = string.Format("{0} {1:X8} {2} ", status, taskId, DateTime.Now.ToString("yyMMdd HHmmss"));
        return Encoding.ASCII.GetBytes(prefix);
    }

    // -----------------------
    // Geração da linha "inteira" (só para inicialização / WriteSlot)
    // -----------------------
    private static byte[] MakeLine(char status, int taskId, string? description, int slotSize)
    {
        // The buffer is reallocated only when a different slotSize is asked for on this thread.
        if (_threadBuffer == null || _threadBuffer.Length != slotSize)
            _threadBuffer = new byte[slotSize];

        for (int i = 0; i < _threadBuffer.Length; i++) _threadBuffer[i] = (byte)' ';

        description ??= "";

        int maxData = slotSize - 1;

        var prefixBytes = MakePrefixBytes(status, taskId);
        int spaceForDescription = maxData - prefixBytes.Length;
        if (spaceForDescription < 0) spaceForDescription = 0;

        var descBytes = Encoding.ASCII.GetBytes(description);
        // Unlike the right-aligned error path, this path keeps the head of the description and
        // cuts its end.
        if (descBytes.Length > spaceForDescription)
            Array.Resize(ref descBytes, spaceForDescription);

        if (prefixBytes.Length > 0)
            Buffer.BlockCopy(prefixBytes, 0, _threadBuffer, 0, Math.Min(prefixBytes.Length, maxData));

        if (descBytes.Length > 0 && prefixBytes.Length < maxData)
        {
            int len = Math.Min(descBytes.Length, maxData - prefixBytes.Length);
            Buffer.BlockCopy(descBytes, 0, _threadBuffer, prefixBytes.Length, len);
        }

        _threadBuffer[slotSize - 1] = (byte)'\n';
        return _threadBuffer;
    }

    private static void WriteSlotRaw(FileStream fs, int slot, byte[] slotBytes)
    {
        // The slot length comes from the array, which must be the full slot size for the offsets
        // to line up.
        long offset = (long)slot * slotBytes.Length;
        fs.Position = offset;
        fs.Write(slotBytes, 0, slotBytes.Length);
    }

    public void Dispose()
    {
        // Taking the lock makes Dispose wait until any write or flush in progress has finished.
        lock (_viewSync)
        {
            _view.Dispose();
            _mmf.Dispose();
        }
        // The stream is closed last, after the mapping that uses it.
        _mmfFileStream.Dispose();
    }

    /// <summary>
    /// This is a value type, so copies share the same Slot and TaskId. Disposing it twice makes the
    /// second Release throw.
    /// </summary>
    public readonly struct SlotScope : IDisposable
    {
        private readonly CrashMarker _owner;
        public readonly int Slot;
        public readonly int TaskId;

        internal SlotScope(CrashMarker owner, string description)
        {
            _owner = owner;
            // The id is taken before the slot, so when Acquire throws, that id is used up without
            // ever being written.
            TaskId = Interlocked.Increment(ref _taskIdCounter);
            Slot = owner.AcquireSlot();
            _owner.MarkActive(Slot, TaskId, description);
        }

        public void Dispose()
        {
            // The terminated line is written before the slot returns to the pool, so a new owner
            // cannot be overwritten by it.
            _owner.MarkTerminated(Slot, TaskId);
            _owner.ReleaseSlot(Slot);
        }

        internal void MarkError(string description)
        {
            _owner.MarkError(Slot, TaskId, description);
        }
    }

    private sealed class SlotPool
    {
        private readonly int _slots;
        private readonly ConcurrentStack<int> _free;
        /// <summary>
        /// Each slot has a flag, 1 while taken and 0 while free, which cross-checks the stack
        /// against duplicate pops and double releases.
        /// </summary>
        private readonly int[] _inUse;

        public SlotPool(int slots)
        {
            _slots = slots;
            _free = new ConcurrentStack<int>();
            _inUse = new int[slots];

            // The slots are pushed in descending order so that slot 0 is popped first.
            for (int i = slots - 1; i >= 0; i--)
                _free.Push(i);
        }

        public int Acquire()
        {
            if (!_free.TryPop(out int slot))
                throw new InvalidOperationException("Não há slots disponíveis (pool esgotado).");

            if (Interlocked.Exchange(ref _inUse[slot], 1) != 0)
                throw new InvalidOperationException("Slot inconsistente: adquirido mas já estava em uso.");

            return slot;
        }

        public void Release(int slot)
        {
            if ((uint)slot >= (uint)_slots) throw new ArgumentOutOfRangeException(nameof(slot));

            // On a double release this throws before the push, so the slot never appears twice in
            // the stack.
            if (Interlocked.Exchange(ref _inUse[slot], 0) != 1)
                throw new InvalidOperationException("Release inválido: slot não estava em uso (double-release?).");

            _free.Push(slot);
        }
    }
}
