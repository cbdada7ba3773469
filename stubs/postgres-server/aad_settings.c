/*
 * Stand-in for the managed Azure PostgreSQL server: plain PostgreSQL has no
 * aad_validate_oids_in_tenant setting, which the tool sets before it creates
 * or remaps the azure_backup login. This module only defines that setting.
 */
#include "postgres.h"
#include "fmgr.h"
#include "utils/guc.h"

PG_MODULE_MAGIC;

static bool aad_validate_oids_in_tenant = true;

void _PG_init(void);

void
_PG_init(void)
{
	DefineCustomBoolVariable("aad_validate_oids_in_tenant",
							 "Whether AAD object ids are validated in the tenant.",
							 NULL,
							 &aad_validate_oids_in_tenant,
							 true,
							 PGC_USERSET,
							 0,
							 NULL, NULL, NULL);
}
