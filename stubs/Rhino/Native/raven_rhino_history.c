/* Stand-in for the plug-in's native history helper (raven_rhino_history): inside the host
 * stand-in's process it reads the descriptions of a document's undo and redo records from the
 * RhinoCommon stand-in, as the real helper reads them from the host's own records. It reaches them
 * through the runtime's embedding API (RhinoDoc.UndoRecordDescriptions). Built by Rhino.csproj. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef void *Ptr;
extern Ptr mono_image_loaded(const char *name);
extern Ptr mono_class_from_name(Ptr image, const char *name_space, const char *name);
extern Ptr mono_class_get_method_from_name(Ptr klass, const char *name, int param_count);
extern Ptr mono_runtime_invoke(Ptr method, Ptr obj, void **params, Ptr *exc);
extern uintptr_t mono_array_length(Ptr array);
extern char *mono_array_addr_with_size(Ptr array, int size, uintptr_t idx);
extern char *mono_string_to_utf8(Ptr string);
extern void mono_free(void *p);

static char *records[4096];
static int record_count;
static const char *error = "";

static Ptr reader(void)
{
	static Ptr method;
	if (method) return method;
	Ptr image = mono_image_loaded("RhinoCommon");
	Ptr doc = image ? mono_class_from_name(image, "Rhino", "RhinoDoc") : 0;
	method = doc ? mono_class_get_method_from_name(doc, "UndoRecordDescriptions", 2) : 0;
	error = method ? "" : "the Rhino undo records were not found";
	return method;
}

static int copy_text(const char *text, intptr_t output, int capacity)
{
	int length = (int)strlen(text);
	if (output && capacity > 0) memcpy((void *)output, text, length < capacity ? length : capacity);
	return length;
}

int raven_rhino_history_available(void) { return reader() ? 1 : 0; }

int raven_rhino_history_initialization_error(intptr_t output, int capacity)
{
	reader();
	return copy_text(error, output, capacity);
}

/* Takes the document's undo (redo != 0: redo) descriptions, next to replay first; -2 = no such document. */
int raven_rhino_history_snapshot(uint32_t document_serial, int redo)
{
	Ptr method = reader(), exception = 0;
	if (!method) return -1;
	uint8_t redo_flag = redo != 0;
	void *args[] = { &document_serial, &redo_flag };
	Ptr array = mono_runtime_invoke(method, 0, args, &exception);
	for (int i = 0; i < record_count; i++) mono_free(records[i]);
	record_count = 0;
	if (exception) return -1;
	if (!array) return -2;
	uintptr_t count = mono_array_length(array);
	for (uintptr_t i = 0; i < count && record_count < 4096; i++)
		records[record_count++] = mono_string_to_utf8(*(Ptr *)mono_array_addr_with_size(array, sizeof(Ptr), i));
	return record_count;
}

/* The UTF-8 length of one description of the last snapshot, copied into output when it fits. */
int raven_rhino_history_description(int index, intptr_t output, int capacity)
{
	if (index < 0 || index >= record_count) return -1;
	return copy_text(records[index], output, capacity);
}
