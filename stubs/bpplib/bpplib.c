/*
 * Stand-in for bpplib.dll, the native B++ engine (compiler and virtual machine), which cannot be
 * had here. gcc builds it into libbpplib.so, which Mono loads for "bpplib.dll". It exports the
 * Bpp_* entry points that bp2builder's InterOp declares and does plain work, not B++: a compile
 * finds each top-level function name(...) { ... } by matching braces and keeps its body lines; a
 * run goes through those lines, where a line is print(...);, name(); or return N; and any other
 * line does nothing. Modules are written and read in a text format of its own.
 * Marshalling: the ...W functions get UTF-16 strings (kept here as UTF-8); printers, inputs and the
 * line-changed callback work with 8-bit strings; P/Invoke's bool is a 4-byte int.
 */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>

#define STANDIN_VERSION 100
#define MODULE_HEADER "B++ stand-in module 1"

typedef uint16_t char16;
typedef void (*PrintProc)(const char *text);
typedef int (*InputCharProc)(void);
typedef const char *(*InputStringProc)(void);
typedef int (*WaitProc)(void *vm);
typedef int (*LineChangedProc)(void *vm, const char *file, int line);

typedef struct { PrintProc print; } Printer;
typedef struct { InputCharProc getChar; InputStringProc getString; } Input;
typedef struct Pair { char *name; char *value; struct Pair *next; } Pair;
typedef struct { int number; char *text; } CodeLine;
typedef struct { char *name; char *file; int lineInfo; int count; CodeLine *lines; } Function;
typedef struct { char *text; size_t length, size; } Buffer;

typedef struct
{
	Printer *printer;
	Input *input;
	Function *functions;
	int functionCount;
	Pair *symbols;
	int lineInfo;
	int result;
	volatile int cancelled;
	WaitProc dbgWait, breakRequest;
	LineChangedProc lineChanged;
} VM;

static Pair *environment;

/* ---- strings ---- */

static void append(Buffer *b, const char *text, size_t n)
{
	if (b->length + n + 1 > b->size)
	{
		b->size = (b->length + n + 1) * 2;
		b->text = realloc(b->text, b->size);
	}
	memcpy(b->text + b->length, text, n);
	b->length += n;
	b->text[b->length] = 0;
}

static char *copy(const char *s, size_t n)
{
	char *r = malloc(n + 1);
	memcpy(r, s, n);
	r[n] = 0;
	return r;
}

static char *trimmed(const char *s, size_t n)
{
	while (n > 0 && isspace((unsigned char)*s))
		s++, n--;
	while (n > 0 && isspace((unsigned char)s[n - 1]))
		n--;
	return copy(s, n);
}

static char *utf8(const char16 *s)
{
	Buffer b = { 0 };
	append(&b, "", 0);
	for (; s && *s; s++)
	{
		unsigned c = *s;
		char out[4];
		if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
		if (c < 0x80)
			out[0] = c, append(&b, out, 1);
		else if (c < 0x800)
			out[0] = 0xC0 | c >> 6, out[1] = 0x80 | (c & 63), append(&b, out, 2);
		else if (c < 0x10000)
			out[0] = 0xE0 | c >> 12, out[1] = 0x80 | (c >> 6 & 63), out[2] = 0x80 | (c & 63), append(&b, out, 3);
		else
			out[0] = 0xF0 | c >> 18, out[1] = 0x80 | (c >> 12 & 63), out[2] = 0x80 | (c >> 6 & 63), out[3] = 0x80 | (c & 63), append(&b, out, 4);
	}
	return b.text;
}

static void say(Printer *p, const char *format, ...)
{
	char text[4096];
	va_list args;
	if (p == NULL || p->print == NULL)
		return;
	va_start(args, format);
	vsnprintf(text, sizeof text, format, args);
	va_end(args);
	p->print(text);
}

static Pair **findPair(Pair **list, const char *name)
{
	while (*list && strcmp((*list)->name, name) != 0)
		list = &(*list)->next;
	return list;
}

static void setPair(Pair **list, const char *name, const char *value)
{
	Pair **p = findPair(list, name);
	if (*p == NULL)
	{
		*p = calloc(1, sizeof(Pair));
		(*p)->name = copy(name, strlen(name));
	}
	free((*p)->value);
	(*p)->value = value ? copy(value, strlen(value)) : NULL;
}

static void freePairs(Pair **list)
{
	while (*list)
	{
		Pair *next = (*list)->next;
		free((*list)->name);
		free((*list)->value);
		free(*list);
		*list = next;
	}
}

/* ---- functions ---- */

static Function *addFunction(VM *vm, char *name, const char *file, int lineInfo)
{
	Function *f;
	vm->functions = realloc(vm->functions, (vm->functionCount + 1) * sizeof(Function));
	f = &vm->functions[vm->functionCount++];
	f->name = name;
	f->file = copy(file, strlen(file));
	f->lineInfo = lineInfo;
	f->count = 0;
	f->lines = NULL;
	return f;
}

static void addLine(Function *f, int number, char *text)
{
	f->lines = realloc(f->lines, (f->count + 1) * sizeof(CodeLine));
	f->lines[f->count].number = number;
	f->lines[f->count++].text = text;
}

/* Forgets the functions from index 'keep' on. */
static void dropFunctions(VM *vm, int keep)
{
	while (vm->functionCount > keep)
	{
		Function *f = &vm->functions[--vm->functionCount];
		for (int i = 0; i < f->count; i++)
			free(f->lines[i].text);
		free(f->lines);
		free(f->name);
		free(f->file);
	}
}

static Function *findFunction(VM *vm, const char *name)
{
	for (int i = vm->functionCount - 1; i >= 0; i--)
		if (strcmp(vm->functions[i].name, name) == 0)
			return &vm->functions[i];
	return NULL;
}

/* The identifier before the last '(' of a function's head, or NULL. */
static char *functionName(const char *head)
{
	const char *end = strrchr(head, '('), *start;
	if (end == NULL)
		return NULL;
	while (end > head && isspace((unsigned char)end[-1]))
		end--;
	for (start = end; start > head && (isalnum((unsigned char)start[-1]) || start[-1] == '_'); start--)
		;
	return start < end ? copy(start, end - start) : NULL;
}

static int compile(VM *vm, const char *src, const char *file, int showInfo, int decode, Printer *err, Printer *dbg)
{
	Buffer head = { 0 }, line = { 0 };
	Function *f = NULL;
	int keep = vm->functionCount, depth = 0, number = 1, startLine = 1, ok = 1;
	char quote = 0;
	append(&head, "", 0);
	append(&line, "", 0);
	for (const char *p = src; *p && ok; p++)
	{
		char c = *p;
		if (quote == 0 && c == '/' && p[1] == '/')
		{
			while (p[1] && p[1] != '\n')
				p++;
			continue;
		}
		if (quote)
		{
			if (c == '\\' && p[1] && p[1] != '\n')
				append(depth ? &line : &head, p++, 1), c = *p;
			else if (c == quote)
				quote = 0;
		}
		else if (c == '"' || c == '\'')
			quote = c;
		else if (c == '{' && depth++ == 0)
		{
			char *name = functionName(head.text);
			f = name ? addFunction(vm, name, file, vm->lineInfo) : NULL;
			head.length = 0, head.text[0] = 0;
			startLine = number;
			continue;
		}
		else if (c == '}' && depth == 0)
		{
			say(err, "%s(%d): error: '}' without '{'\n", file, number);
			ok = 0;
			break;
		}
		else if (c == '}' && --depth == 0)
			c = 0; /* the function ends: its last line is kept as at a line's end */
		else if (c == ';' && depth == 0)
		{
			head.length = 0, head.text[0] = 0;
			continue;
		}
		if (c == '\n' || c == 0)
		{
			char *text = trimmed(line.text, line.length);
			if (f != NULL && *text)
				addLine(f, number, text);
			else
				free(text);
			line.length = 0, line.text[0] = 0;
			if (depth == 0)
				f = NULL, append(&head, " ", 1);
			if (c == '\n')
				number++;
			quote = 0;
		}
		else
			append(depth ? &line : &head, &c, 1);
	}
	if (ok && depth > 0)
	{
		say(err, "%s(%d): error: '{' without '}'\n", file, startLine);
		ok = 0;
	}
	free(head.text);
	free(line.text);
	if (!ok)
	{
		dropFunctions(vm, keep);
		return 0;
	}
	for (int i = keep; i < vm->functionCount; i++)
	{
		if (showInfo)
			say(vm->printer, "Compiled function %s.\n", vm->functions[i].name);
		if (decode)
			for (int j = 0; j < vm->functions[i].count; j++)
				say(dbg, "%s %4d  %s\n", vm->functions[i].name, vm->functions[i].lines[j].number, vm->functions[i].lines[j].text);
	}
	return 1;
}

/* ---- runs ---- */

/* Appends the value of one print argument; false where it has none. */
static int evaluate(VM *vm, const char *arg, int argc, char **argv, Buffer *out)
{
	int index;
	char end;
	Pair *symbol = *findPair(&vm->symbols, arg);
	if ((arg[0] == '-' && isdigit((unsigned char)arg[1])) || isdigit((unsigned char)arg[0]))
		append(out, arg, strlen(arg));
	else if (sscanf(arg, "argv [ %d %c", &index, &end) == 2 && end == ']' && index >= 0 && index < argc)
		append(out, argv[index], strlen(argv[index]));
	else if (strcmp(arg, "gets()") == 0 && vm->input && vm->input->getString)
	{
		const char *s = vm->input->getString();
		append(out, s ? s : "", s ? strlen(s) : 0);
	}
	else if (strcmp(arg, "getc()") == 0 && vm->input && vm->input->getChar)
	{
		char c = (char)vm->input->getChar();
		append(out, &c, 1);
	}
	else if (symbol != NULL)
		append(out, symbol->value ? symbol->value : "", symbol->value ? strlen(symbol->value) : 0);
	else
		return 0;
	return 1;
}

/* print(a, b, ...); prints each argument; false on an argument without a value. */
static int print(VM *vm, Function *f, CodeLine *l, int argc, char **argv, Printer *err)
{
	Buffer out = { 0 };
	const char *p = l->text + 6;
	int ok = 1;
	append(&out, "", 0);
	while (ok && *p && *p != ')')
	{
		while (isspace((unsigned char)*p) || *p == ',')
			p++;
		if (*p == '"')
		{
			for (p++; *p && *p != '"'; p++)
			{
				char c = *p;
				if (c == '\\' && p[1])
				{
					c = *++p;
					c = c == 'n' ? '\n' : c == 't' ? '\t' : c;
				}
				append(&out, &c, 1);
			}
			if (*p)
				p++;
		}
		else if (*p && *p != ')')
		{
			const char *start = p;
			int nesting = 0;
			while (*p && !(nesting == 0 && (*p == ',' || *p == ')')))
				nesting += *p == '(' ? 1 : *p == ')' ? -1 : 0, p++;
			char *arg = trimmed(start, p - start);
			if (!evaluate(vm, arg, argc, argv, &out))
			{
				say(err, "%s(%d): error: '%s' has no value\n", f->file, l->number, arg);
				ok = 0;
			}
			free(arg);
		}
	}
	if (ok)
		say(vm->printer, "%s", out.text);
	free(out.text);
	return ok;
}

/* Runs f's lines; false when the run ends early (an error, a cancel, a debug wait's stop). */
static int run(VM *vm, Function *f, int argc, char **argv, int trace, Printer *err, Printer *dbg)
{
	for (int i = 0; i < f->count; i++)
	{
		CodeLine *l = &f->lines[i];
		int wait = 0, n;
		char name[256], rest[8];
		if (vm->cancelled)
			return 0;
		if (f->lineInfo && vm->lineChanged && vm->lineChanged(vm, f->file, l->number))
			wait = 1;
		if (vm->breakRequest && vm->breakRequest(vm))
			wait = 1;
		if (wait && vm->dbgWait && !vm->dbgWait(vm))
			return 0;
		if (vm->cancelled)
			return 0;
		if (trace)
			say(dbg, "%s(%d): %s\n", f->file, l->number, l->text);
		if (strncmp(l->text, "print(", 6) == 0)
		{
			if (!print(vm, f, l, argc, argv, err))
				return 0;
		}
		else if (sscanf(l->text, "return %d %1[;]", &n, rest) == 2)
		{
			vm->result = n;
			return 1;
		}
		else if (sscanf(l->text, "%255[A-Za-z0-9_] ( ) %1[;]", name, rest) == 2 && strcmp(name, "return") != 0)
		{
			Function *callee = findFunction(vm, name);
			if (callee == NULL)
			{
				say(err, "%s(%d): error: function %s not found\n", f->file, l->number, name);
				return 0;
			}
			if (!run(vm, callee, argc, argv, trace, err, dbg))
				return 0;
		}
	}
	return 1;
}

/* ---- modules ---- */

static int writeModule(VM *vm, const char *fileName)
{
	FILE *out = fopen(fileName, "w");
	if (out == NULL)
		return 0;
	fprintf(out, "%s\n", MODULE_HEADER);
	for (int i = 0; i < vm->functionCount; i++)
	{
		Function *f = &vm->functions[i];
		fprintf(out, "function %d %s\nfile %s\n", f->lineInfo, f->name, f->file);
		for (int j = 0; j < f->count; j++)
			fprintf(out, "line %d %s\n", f->lines[j].number, f->lines[j].text);
		fprintf(out, "end\n");
	}
	return fclose(out) == 0;
}

static int readModule(VM *vm, const char *fileName)
{
	FILE *in = fopen(fileName, "r");
	char *text = NULL;
	size_t size = 0;
	ssize_t n;
	int keep = vm->functionCount, ok = 1, count = 0, number, offset;
	Function *f = NULL;
	if (in == NULL)
		return 0;
	while (ok && (n = getline(&text, &size, in)) >= 0)
	{
		while (n > 0 && (text[n - 1] == '\n' || text[n - 1] == '\r'))
			text[--n] = 0;
		if (count++ == 0)
			ok = strcmp(text, MODULE_HEADER) == 0;
		else if (f == NULL && sscanf(text, "function %d %n", &number, &offset) == 1 && text[offset])
			f = addFunction(vm, copy(text + offset, strlen(text + offset)), "", number);
		else if (f != NULL && strncmp(text, "file ", 5) == 0)
		{
			free(f->file);
			f->file = copy(text + 5, strlen(text + 5));
		}
		else if (f != NULL && sscanf(text, "line %d %n", &number, &offset) == 1)
			addLine(f, number, copy(text + offset, strlen(text + offset)));
		else if (f != NULL && strcmp(text, "end") == 0)
			f = NULL;
		else
			ok = 0;
	}
	free(text);
	fclose(in);
	if (!ok || count == 0 || f != NULL)
	{
		dropFunctions(vm, keep);
		return 0;
	}
	return 1;
}

/* ---- exports ---- */

int Bpp_GetVersion(void)
{
	return STANDIN_VERSION;
}

void *Bpp_CreateCallbackPrinter(PrintProc print)
{
	Printer *p = calloc(1, sizeof(Printer));
	p->print = print;
	return p;
}

int Bpp_ReleasePrinter(void *printer)
{
	free(printer);
	return 1;
}

void *Bpp_CreateCallbackInput(InputCharProc getChar, InputStringProc getString)
{
	Input *input = calloc(1, sizeof(Input));
	input->getChar = getChar;
	input->getString = getString;
	return input;
}

int Bpp_ReleaseInput(void *input)
{
	free(input);
	return 1;
}

void *Bpp_CreateVM(void *printer)
{
	VM *vm = calloc(1, sizeof(VM));
	vm->printer = printer;
	return vm;
}

int Bpp_ReleaseVM(void *pVM)
{
	VM *vm = pVM;
	if (vm == NULL)
		return 0;
	dropFunctions(vm, 0);
	free(vm->functions);
	freePairs(&vm->symbols);
	free(vm);
	return 1;
}

void Bpp_ClearPredefinedSymbols(void *vm)
{
	freePairs(&((VM *)vm)->symbols);
}

int Bpp_AddPredefinedSymbolW(void *vm, const char16 *name, const char16 *value)
{
	char *n = utf8(name), *v = value ? utf8(value) : NULL;
	setPair(&((VM *)vm)->symbols, n, v);
	free(n);
	free(v);
	return 1;
}

void Bpp_SetGenerateLineInfo(void *vm, int generate)
{
	((VM *)vm)->lineInfo = generate;
}

void Bpp_SetGenerateLocalVarInfo(void *vm, int generate)
{
}

int Bpp_CompileFileW(void *vm, const char16 *fileName, int showInfo, int decode, void *err, void *dbg)
{
	char *file = utf8(fileName), *src;
	FILE *in = fopen(file, "rb");
	long size;
	int ok = 0;
	if (in == NULL)
	{
		say(err, "%s(0): error: the file cannot be read\n", file);
		free(file);
		return 0;
	}
	fseek(in, 0, SEEK_END);
	size = ftell(in);
	rewind(in);
	src = calloc(1, size + 1);
	if (fread(src, 1, size, in) == (size_t)size)
		ok = compile(vm, src, file, showInfo, decode, err, dbg);
	else
		say(err, "%s(0): error: the file cannot be read\n", file);
	fclose(in);
	free(src);
	free(file);
	return ok;
}

int Bpp_CompileTextW(void *vm, const char16 *source, int showInfo, int decode, void *err, void *dbg)
{
	char *src = utf8(source);
	int ok = compile(vm, src, "text", showInfo, decode, err, dbg);
	free(src);
	return ok;
}

int Bpp_ExecuteW(void *pVM, const char16 *funcName, int argc, const char16 **argv, int trace, void *err, void *dbg)
{
	VM *vm = pVM;
	char *name = utf8(funcName), **args = calloc(argc + 1, sizeof(char *));
	Function *f = findFunction(vm, name);
	int ok = 0;
	for (int i = 0; i < argc; i++)
		args[i] = utf8(argv[i]);
	vm->cancelled = 0;
	vm->result = 0;
	if (f == NULL)
		say(err, "error: function %s not found\n", name);
	else
		ok = run(vm, f, argc, args, trace, err, dbg);
	for (int i = 0; i < argc; i++)
		free(args[i]);
	free(args);
	free(name);
	return ok;
}

int Bpp_WriteModuleW(void *vm, const char16 *fileName)
{
	char *file = utf8(fileName);
	int ok = writeModule(vm, file);
	free(file);
	return ok;
}

int Bpp_ReadModuleW(void *vm, const char16 *fileName)
{
	char *file = utf8(fileName);
	int ok = readModule(vm, file);
	free(file);
	return ok;
}

int Bpp_GetIntResult(void *vm)
{
	return ((VM *)vm)->result;
}

void Bpp_Reinit(void *vm)
{
	dropFunctions(vm, 0);
	((VM *)vm)->result = 0;
}

void *Bpp_SetDbgWaitProc(void *vm, WaitProc proc)
{
	WaitProc previous = ((VM *)vm)->dbgWait;
	((VM *)vm)->dbgWait = proc;
	return (void *)previous;
}

void *Bpp_SetBreakRequestProc(void *vm, WaitProc proc)
{
	WaitProc previous = ((VM *)vm)->breakRequest;
	((VM *)vm)->breakRequest = proc;
	return (void *)previous;
}

void *Bpp_SetLineChangedProc(void *vm, LineChangedProc proc)
{
	LineChangedProc previous = ((VM *)vm)->lineChanged;
	((VM *)vm)->lineChanged = proc;
	return (void *)previous;
}

void *Bpp_SetCurrentInput(void *vm, void *input)
{
	Input *previous = ((VM *)vm)->input;
	((VM *)vm)->input = input;
	return previous;
}

/* The marshaller frees the result, so it is a malloc'd UTF-16 copy; NULL for an unknown name. */
char16 *Bpp_GetEnvW(const char16 *name)
{
	char *n = utf8(name);
	Pair *p = *findPair(&environment, n);
	char16 *result = NULL;
	free(n);
	if (p != NULL)
	{
		const unsigned char *s = (const unsigned char *)p->value;
		size_t length = 0;
		result = malloc((strlen(p->value) + 1) * sizeof(char16));
		while (*s)
		{
			unsigned c = *s++;
			if (c >= 0xF0)
				c = (c & 7) << 18 | (s[0] & 63) << 12 | (s[1] & 63) << 6 | (s[2] & 63), s += 3;
			else if (c >= 0xE0)
				c = (c & 15) << 12 | (s[0] & 63) << 6 | (s[1] & 63), s += 2;
			else if (c >= 0xC0)
				c = (c & 31) << 6 | (s[0] & 63), s += 1;
			if (c >= 0x10000)
				result[length++] = 0xD800 + ((c - 0x10000) >> 10), c = 0xDC00 + ((c - 0x10000) & 1023);
			result[length++] = c;
		}
		result[length] = 0;
	}
	return result;
}

void Bpp_SetEnvW(const char16 *name, const char16 *value)
{
	char *n = utf8(name), *v = utf8(value);
	setPair(&environment, n, v);
	free(n);
	free(v);
}

void Bpp_Cancel(void *vm)
{
	((VM *)vm)->cancelled = 1;
}
