/*
 * Stand-in for the network SDK's native library alteren_network: the inventory mirror (the slots
 * an InventoryPage fills, counted for the stats, and the revision, which a newer InventoryChanged
 * overtakes) and the queue of pending move/split commands.
 */
#include "alteren_network.h"

#include <stdlib.h>
#include <string.h>

void an_inventory_reset(an_inventory *inv)
{
    if (inv->present && inv->capacity) memset(inv->present, 0, inv->capacity);
    inv->cached = 0;
    inv->character = inv->revision = 0;
    inv->pending_count = 0;
}

void an_inventory_free(an_inventory *inv)
{
    free(inv->present);
    memset(inv, 0, sizeof *inv);
}

static int reserve(an_inventory *inv, uint32_t slots)
{
    if (slots <= inv->capacity) return 1;
    uint32_t capacity = inv->capacity ? inv->capacity : 64;
    while (capacity < slots) capacity *= 2;
    uint8_t *present = realloc(inv->present, capacity);
    if (!present) return 0;
    memset(present + inv->capacity, 0, capacity - inv->capacity);
    inv->present = present;
    inv->capacity = capacity;
    return 1;
}

/* Commands whose expected revision a newer revision has overtaken are finished. */
static void retire_before(an_inventory *inv, uint64_t revision)
{
    uint32_t kept = 0;
    for (uint32_t i = 0; i < inv->pending_count; i++)
        if (inv->pending[i].expected >= revision) inv->pending[kept++] = inv->pending[i];
    inv->pending_count = kept;
}

AN_EXPORT int alteren_net_inventory_clear(uint64_t handle)
{
    an_instance *inst = an_lock(handle);
    if (!inst) return AN_INVALID_ARGUMENT;
    an_inventory_reset(&inst->inventory);
    an_unlock();
    return AN_OK;
}

AN_EXPORT int alteren_net_inventory_apply_page(uint64_t handle, const NativeInventoryPageHeader *page, const NativeInventoryItem *items, size_t count)
{
    if (!page || (count && !items)) return AN_INVALID_ARGUMENT;
    an_instance *inst = an_lock(handle);
    if (!inst) return AN_INVALID_ARGUMENT;
    an_inventory *inv = &inst->inventory;
    int status = AN_OK;
    if (count > page->PageSize) {
        status = an_fail(inst, AN_INVALID_ARGUMENT, "inventory_apply_page: %zu items exceed the page size %u", count, page->PageSize);
        goto done;
    }
    for (size_t i = 0; i < count; i++) {
        if (items[i].Slot < page->Offset || items[i].Slot >= (uint32_t)page->Offset + page->PageSize) {
            status = an_fail(inst, AN_INVALID_ARGUMENT, "inventory_apply_page: slot %u lies outside the page at %u", items[i].Slot, page->Offset);
            goto done;
        }
    }
    if (inv->character == page->CharacterId && page->Revision < inv->revision) goto done; /* stale page */
    if (inv->character != page->CharacterId || page->Revision > inv->revision) {
        /* Another character or a newer revision: what is cached no longer holds. */
        if (inv->present && inv->capacity) memset(inv->present, 0, inv->capacity);
        inv->cached = 0;
    }
    uint32_t end = (uint32_t)page->Offset + page->PageSize;
    if (!reserve(inv, end > page->SlotsTotal ? end : page->SlotsTotal)) {
        status = an_fail(inst, AN_SYSTEM, "inventory_apply_page: out of memory");
        goto done;
    }
    for (uint32_t slot = page->Offset; slot < end; slot++) {
        if (inv->present[slot]) {
            inv->present[slot] = 0;
            inv->cached--;
        }
    }
    for (size_t i = 0; i < count; i++) {
        uint16_t slot = items[i].Slot;
        if (!inv->present[slot]) {
            inv->present[slot] = 1;
            inv->cached++;
        }
    }
    inv->character = page->CharacterId;
    inv->revision = page->Revision;
    retire_before(inv, page->Revision);
done:
    an_unlock();
    return status;
}

AN_EXPORT int alteren_net_inventory_note_changed(uint64_t handle, uint64_t character, uint64_t revision)
{
    an_instance *inst = an_lock(handle);
    if (!inst) return AN_INVALID_ARGUMENT;
    an_inventory *inv = &inst->inventory;
    if ((inv->character == 0 || inv->character == character) && revision > inv->revision) {
        inv->character = character;
        retire_before(inv, revision);
    }
    an_unlock();
    return AN_OK;
}

AN_EXPORT int alteren_net_inventory_note_command(uint64_t handle, uint64_t request, uint64_t expected, uint32_t kind,
                                                 uint16_t from, uint16_t to, uint32_t quantity)
{
    /* A pending command is its request and expected revision: what retires or rejects it. */
    (void)from, (void)to, (void)quantity;
    an_instance *inst = an_lock(handle);
    if (!inst) return AN_INVALID_ARGUMENT;
    an_inventory *inv = &inst->inventory;
    int status = AN_OK;
    if (kind != 1 && kind != 2) {
        status = an_fail(inst, AN_INVALID_ARGUMENT, "inventory_note_command: kind %u is neither move (1) nor split (2)", kind);
        goto done;
    }
    if (inv->pending_count == AN_PENDING_CAPACITY) {
        memmove(inv->pending, inv->pending + 1, (AN_PENDING_CAPACITY - 1) * sizeof inv->pending[0]);
        inv->pending_count--;
    }
    inv->pending[inv->pending_count++] = (an_pending){request, expected};
done:
    an_unlock();
    return status;
}

AN_EXPORT int alteren_net_inventory_note_rejected(uint64_t handle, uint64_t request)
{
    an_instance *inst = an_lock(handle);
    if (!inst) return AN_INVALID_ARGUMENT;
    an_inventory *inv = &inst->inventory;
    for (uint32_t i = 0; i < inv->pending_count; i++) {
        if (inv->pending[i].request != request) continue;
        memmove(inv->pending + i, inv->pending + i + 1, (inv->pending_count - i - 1) * sizeof inv->pending[0]);
        inv->pending_count--;
        break;
    }
    an_unlock();
    return AN_OK;
}

void an_inventory_fill_stats(an_instance *inst, NativeStats *stats)
{
    stats->InventoryPendingCount = inst->inventory.pending_count;
    stats->InventoryItemCount = inst->inventory.cached;
    stats->InventoryItemCapacity = inst->inventory.capacity;
}
